/*
 * Repairs and rearranges the partition structures of a cloned disk through a raw Stream. It refits
 * the GPT backup area and the protective MBR to the destination size, moves partitions toward the
 * end or the start of the disk, remaps partition starts, swaps the disk GUID or MBR signature, and
 * checks GPT and MBR layouts without writing. Sector access goes through ReadSectors and
 * WriteSectors, which seek to LBA × sector size and retry failed I/O with growing pauses. Moves
 * copy the data before rewriting any table entry, then re-read DiskLayout. Header and entry-array
 * checksums use the shared Crc32 table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DiskCloner
{
    /// <summary>
    /// Réparation et adaptation de la table GPT/MBR d'un disque cloné.
    /// CRC32 par table lookup (équivalent binaire de java.util.zip.CRC32/PKZIP).
    /// </summary>
    public static class GptFixer
    {
        /// <summary>
        /// Counts retries after a failed attempt, so the retry loops make seven tries in all
        /// (attempts 0 to 6). They pause 250, 500 … 1500 ms between tries, 5250 ms in total, before
        /// the seventh failure is rethrown.
        /// </summary>
        private const int IoMaxRetries = 6;

        /// <summary>
        /// Lazily filled 256-entry lookup table for Crc32. It stays null until the Table property
        /// is first read.
        /// </summary>
        private static uint[] _table;
        private static uint[] Table
        {
            get
            {
                if (_table == null)
                {
                    uint[] t = new uint[256];
                    // Each entry is the CRC of one byte value pushed through eight shift steps
                    // with the reflected CRC-32 polynomial 0xEDB88320. Crc32 can then handle a
                    // whole byte per lookup instead of one bit at a time.
                    for (uint i = 0; i < 256; i++)
                    {
                        uint c = i;
                        for (int k = 0; k < 8; k++)
                            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                        t[i] = c;
                    }
                    // Assigned only after all 256 entries have been computed.
                    _table = t;
                }
                return _table;
            }
        }

        /// <summary>
        /// Standard reflected CRC-32 over data[offset .. offset+count): start from 0xFFFFFFFF, fold
        /// in each byte through the table, invert at the end. The well-known check value holds: the
        /// nine ASCII bytes "123456789" give 0xCBF43926. GPT uses this CRC for both the header
        /// checksum and the entry-array checksum.
        /// </summary>
        public static uint Crc32(byte[] data, int offset, int count)
        {
            uint[] t = Table;
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
                crc = t[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Quand le disque de destination n'a pas la taille de l'original : la copie
        /// telle qu'elle est laisse la table de partitions décrite pour la taille de
        /// l'ORIGINAL (copie secteur par secteur) — en-tête de sauvegarde illisible
        /// à la dernière adresse, CRC faux — et le MBR protecteur recopié annonce
        /// 0xFFFFFFFF secteurs. Windows voit alors le disque comme un GPT invalide.
        /// On recadre la table sur le disque réel tant qu'aucune partition
        /// n'occupe la place de la table de sauvegarde.
        /// </summary>
        public static GptFixResult RelocateBackupToEnd(Stream disk, long diskBytes, int sectorSize)
        {
            // Delegates with force = false. A table whose alternate LBA is already the last sector
            // and whose last usable LBA already matches is then reported as Skipped and left
            // untouched.
            return RelocateBackupToEnd(disk, diskBytes, sectorSize, false);
        }

        /// <summary>
        /// force : refait l'en-tête de sauvegarde et la longueur du MBR protecteur
        /// même quand la table est déjà recadrée sur ce disque. La copie secteur par
        /// secteur ajoute parfois le vieux secteur de sauvegarde à la fin du disque
        /// (c'était l'ancienne dernière adresse, valable sur le disque d'origine) :
        /// taille déclarée réelle + 1 secteur, MBR encore sur 0xFFFFFFFF secteurs.
        /// </summary>
        public static GptFixResult RelocateBackupToEnd(Stream disk, long diskBytes, int sectorSize, bool force)
        {
            // Every exit path sets exactly one of Skipped, Failed or Applied together with a
            // message. Exceptions from disk I/O reach the catch at the end and become Failed.
            GptFixResult res = new GptFixResult();
            try
            {
                // Sector sizes below 512 and disks smaller than 68 sectors are refused before any
                // read.
                if (sectorSize < 512 || diskBytes < (long)sectorSize * 68)
                {
                    res.Skipped = true;
                    res.Message = "Disque trop petit ou secteur invalide.";
                    return res;
                }
                // Index of the final whole sector. For example, 1,000,000 sectors of 512 bytes
                // give 999,999.
                long deviceLastLba = diskBytes / sectorSize - 1;

                // Sector 0 is read now so that the protective entry can be patched in step 4.
                // Sector 1 must carry the GPT signature, or the disk is skipped.
                byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
                if (!HasGptSignature(hdr))
                {
                    res.Skipped = true;
                    res.Message = "Le disque n'est pas au format GPT.";
                    return res;
                }
                // The header size at offset 12 bounds every CRC over this header. It must lie
                // between 92 bytes and one sector, or later HeaderCrcOk and SetHeaderCrc calls
                // would read outside the buffer.
                uint headerSize = BitConverter.ToUInt32(hdr, 12);
                if (headerSize < 92 || headerSize > sectorSize)
                {
                    res.Skipped = true;
                    res.Message = "En-tête GPT de taille inattendue : aucune modification.";
                    return res;
                }
                // The fields read below become the template for both rewritten headers. Nothing is
                // written from a header that fails its own CRC.
                if (!HeaderCrcOk(hdr, (int)headerSize))
                {
                    res.Skipped = true;
                    res.Message = "En-tête GPT source non valide : aucune modification.";
                    return res;
                }
                // Standard GPT header fields: own LBA (24), alternate header LBA (32), last usable
                // LBA (48), entry array start (72), entry count (80), entry size (84) and
                // entry-array CRC (88).
                long myLba = BitConverter.ToInt64(hdr, 24);
                long altLba = BitConverter.ToInt64(hdr, 32);
                long lastUsable = BitConverter.ToInt64(hdr, 48);
                long entriesLba = BitConverter.ToInt64(hdr, 72);
                uint numEntries = BitConverter.ToUInt32(hdr, 80);
                uint entrySize = BitConverter.ToUInt32(hdr, 84);
                uint entriesCrc = BitConverter.ToUInt32(hdr, 88);
                // Accepted shapes: the header describes itself at LBA 1 and holds 1 to 4096
                // entries of 128 to 1024 bytes in steps of 8, with the array starting at LBA 2 or
                // later. Anything else is skipped unchanged.
                if (myLba != 1 || numEntries == 0 || numEntries > 4096 || entrySize < 128 || entrySize > 1024
                    || entrySize % 8 != 0 || entriesLba < 2)
                {
                    res.Skipped = true;
                    res.Message = "Structure GPT inhabituelle : aucune modification.";
                    return res;
                }
                // Worked sizes: 128 entries of 128 bytes give 16,384 bytes, which is 32 sectors of
                // 512 (or 4 sectors of 4096, rounded up). On a 1,000,000-sector disk the backup
                // array starts at 999,999 − 32 = 999,967 and fills 999,967..999,998. The last
                // usable LBA becomes 999,966.
                long tableBytes = (long)numEntries * entrySize;
                long tableSectors = (tableBytes + sectorSize - 1) / sectorSize;
                long newBackupStart = deviceLastLba - tableSectors;
                long newLastUsable = newBackupStart - 1;
                // Without force, the table counts as already fitted when the alternate LBA equals
                // the device's last sector and the last usable LBA equals the recomputed one.
                // Force rewrites it anyway.
                if (altLba == deviceLastLba && newLastUsable == lastUsable && !force)
                {
                    res.Skipped = true;
                    res.Message = "La table GPT est déjà adaptée à ce disque.";
                    return res;
                }

                // La table copiée (valeurs de la taille de l'original)
                byte[] table = ReadSectors(disk, entriesLba, tableSectors, sectorSize);
                // The entry array must match the CRC stored in the header. The same bytes are
                // written unchanged to the new backup place, so entriesCrc stays valid for both
                // copies and is reused in the final check.
                if (Crc32(table, 0, (int)tableBytes) != entriesCrc)
                {
                    res.Skipped = true;
                    res.Message = "Table de partitions source non valide : aucune modification.";
                    return res;
                }

                // Only when the usable area ends earlier than in the copied table can an existing
                // partition reach past the new end, so the per-entry scan runs only in that case.
                bool shrink = newLastUsable < lastUsable;
                if (shrink)
                {
                    // Toutes les partitions doivent tenir sur le disque de destination.
                    for (int i = 0; i < numEntries; i++)
                    {
                        // An entry counts as unused when its first 16 bytes (the type GUID) are
                        // all zero. For used entries, the ending LBA at offset 40 must not exceed
                        // newLastUsable. In the example above, a partition ending at 999,970 stops
                        // the whole operation as Failed before anything is written.
                        int off = (int)(i * (long)entrySize);
                        bool empty = true;
                        for (int k = 0; k < 16; k++)
                        {
                            if (table[off + k] != 0) { empty = false; break; }
                        }
                        if (empty) continue;
                        long end = BitConverter.ToInt64(table, off + 40);
                        if (end > newLastUsable)
                        {
                            res.Failed = true;
                            res.Message = "La partition n°" + (i + 1) + " se termine au-delà de la fin du disque de destination : table GPT non adaptée.";
                            return res;
                        }
                    }
                }

                // 1) Table de partitions à sa nouvelle place
                WriteSectors(disk, newBackupStart, table, sectorSize);

                // 2) En-tête GPT de secours
                byte[] bak = (byte[])hdr.Clone();
                // The backup array has just been written at newBackupStart. The backup header is a
                // clone of the primary with own LBA set to the last sector, alternate LBA set to
                // 1, the new last usable LBA, and the entry array pointing at the relocated copy.
                // Until step 3, the primary header on disk keeps its original values.
                WriteInt64(bak, 24, deviceLastLba);
                WriteInt64(bak, 32, 1);
                WriteInt64(bak, 48, newLastUsable);
                WriteInt64(bak, 72, newBackupStart);
                // Must follow every field edit, since any later change would invalidate the
                // checksum.
                SetHeaderCrc(bak, (int)headerSize);
                WriteSectors(disk, deviceLastLba, bak, sectorSize);

                // 3) En-tête GPT principal
                disk.Flush();
                // The flush above pushes the backup structures to the device first. The primary
                // keeps its own LBA and entry-array location; only its alternate LBA and last
                // usable LBA change before the CRC is recomputed.
                byte[] primary = (byte[])hdr.Clone();
                WriteInt64(primary, 32, deviceLastLba);
                WriteInt64(primary, 48, newLastUsable);
                SetHeaderCrc(primary, (int)headerSize);
                WriteSectors(disk, 1, primary, sectorSize);

                // 4) MBR protecteur : longueur plafonnée à 0xFFFFFFFF secteurs
                //    (disques de plus de 2 To)
                if (mbr[510] == 0x55 && mbr[511] == 0xAA && mbr[450] == 0xEE && IsEmptyEntry(mbr, 462)
                    && IsEmptyEntry(mbr, 478) && IsEmptyEntry(mbr, 494))
                {
                    // The length field at byte 458 counts sectors after LBA 0. On the
                    // 1,000,000-sector disk it becomes 999,999.
                    uint len = (uint)Math.Min(deviceLastLba, 0xFFFFFFFFL);
                    byte[] lenB = BitConverter.GetBytes(len);
                    Array.Copy(lenB, 0, mbr, 458, 4);
                    WriteSectors(disk, 0, mbr, sectorSize);
                }

                // 5) Relectures et contrôles
                disk.Flush();
                // Re-reads both headers and the relocated array, then compares signatures, header
                // CRCs, the rewritten LBA fields and the array CRC with the intended values. A
                // mismatch reports Failed; the writes already made stay on disk.
                byte[] primaryBack = ReadSectors(disk, 1, 1, sectorSize);
                byte[] altBack = ReadSectors(disk, deviceLastLba, 1, sectorSize);
                byte[] tableBack = ReadSectors(disk, newBackupStart, tableSectors, sectorSize);

                bool ok = HasGptSignature(primaryBack) && HeaderCrcOk(primaryBack, (int)headerSize)
                    && BitConverter.ToInt64(primaryBack, 32) == deviceLastLba
                    && BitConverter.ToInt64(primaryBack, 48) == newLastUsable
                    && HasGptSignature(altBack) && HeaderCrcOk(altBack, (int)headerSize)
                    && BitConverter.ToInt64(altBack, 24) == deviceLastLba
                    && BitConverter.ToInt64(altBack, 32) == 1
                    && BitConverter.ToInt64(altBack, 72) == newBackupStart
                    && Crc32(tableBack, 0, (int)tableBytes) == entriesCrc;

                if (!ok)
                {
                    res.Failed = true;
                    res.Message = "Le contrôle de la table GPT adaptée a échoué.";
                    return res;
                }
                res.Applied = true;
                // The message only distinguishes a smaller destination from a same-size or larger
                // one.
                res.Message = shrink
                    ? "Table GPT adaptée au disque de destination (plus petit que l'original)."
                    : "Table GPT adaptée à la taille du disque de destination.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Adaptation de la table GPT impossible : " + e.Message;
                return res;
            }
        }

        /// <summary>
        /// Plan de déplacement des partitions situées après la partition Windows
        /// vers la fin du disque de destination (lecture seule).
        /// </summary>
        public sealed class TailMovePlan
        {
            /// <summary>
            /// True only when PlanTailMove reaches its end; otherwise Reason explains why.
            /// </summary>
            public bool Feasible;
            /// <summary>
            /// Sum of LengthBytes over Tails, compared with maxTotalBytes.
            /// </summary>
            public long TotalBytes;
            /// <summary>
            /// Empty when the plan is feasible; otherwise the message shown to the user.
            /// </summary>
            public string Reason = "";
            /// <summary>
            /// Partitions starting at or after the end of Windows, sorted by starting LBA.
            /// </summary>
            public List<LayoutPartition> Tails = new List<LayoutPartition>();
            /// <summary>
            /// Target byte offsets, parallel to Tails: NewStarts[i] is where Tails[i] is copied.
            /// Each one is a multiple of 1 MiB.
            /// </summary>
            public long[] NewStarts = new long[0];
        }

        /// <summary>
        /// Only DiskLayout.LastPartition is considered. It must be a recovery partition of at most
        /// 4,294,967,296 bytes (4 GiB) and not an MBR extended one. It is copied backward to the
        /// end of the usable area, then its single table entry is rewritten and checked through a
        /// fresh DiskLayout read.
        /// </summary>
        public static GptFixResult MoveTrailingRecoveryToEnd(Stream disk, long diskBytes, int sectorSize)
        {
            GptFixResult res = new GptFixResult();
            try
            {
                DiskLayout layout = DiskLayout.Read(disk, diskBytes, sectorSize);
                if (layout.Style == "RAW" || layout.Partitions.Count == 0)
                {
                    res.Skipped = true;
                    res.Message = "Aucune table de partitions exploitable.";
                    return res;
                }
                LayoutPartition last = layout.LastPartition;
                // On ne déplace que les petites partitions de récupération
                // situées en fin de disque (jamais la partition Windows).
                if (!last.IsRecovery || last.LengthBytes > 4294967296L || last.IsExtended)
                {
                    res.Skipped = true;
                    res.Message = "La dernière partition n'est pas une petite partition de récupération : rien à déplacer.";
                    return res;
                }

                long trailBytes;
                // The highest byte a partition may reach. For GPT this is one past the last usable
                // LBA; for MBR it is the disk size capped at 0xFFFFFFFF sectors, the most a 32-bit
                // sector field can address. The result is rounded down to a whole sector.
                if (layout.Style == "GPT")
                    trailBytes = (layout.LastUsableLba + 1) * (long)sectorSize;
                else
                    trailBytes = Math.Min(diskBytes, 0xFFFFFFFFL * sectorSize);
                trailBytes -= trailBytes % sectorSize;

                long align = 1048576; // 1 Mio
                // The new start is the limit minus the partition length, rounded down to 1 MiB.
                // Example: a 200 GiB limit (204,800 MiB) and a 600.5 MiB partition give 204,199.5
                // MiB, rounded down to 204,199 MiB. The partition then ends 0.5 MiB before the
                // limit, and the move must gain more than 64 MiB.
                long newStart = trailBytes - last.LengthBytes;
                newStart -= newStart % align;
                // Au moins 64 Mio doivent rester libres derrière la partition de Windows
                if (newStart <= last.StartBytes + 64L * 1024 * 1024)
                {
                    res.Skipped = true;
                    res.Message = "Pas assez d'espace libre derrière la partition de récupération pour la déplacer.";
                    return res;
                }
                if (newStart + last.LengthBytes > trailBytes)
                {
                    res.Skipped = true;
                    res.Message = "Alignement impossible.";
                    return res;
                }

                // Recopie à rebours (zones qui peuvent se chevaucher)
                CopyRegionBackward(disk, last.StartBytes, newStart, last.LengthBytes);
                // The backward copy above runs before any table change. Because the target lies
                // above the source, copying from the top down reads each source block before an
                // overlapping write can reach it.
                disk.Flush();
                // The end LBA keeps the partition's sector count: old end minus old start, added
                // to the new start.
                long newStartLba = newStart / sectorSize;
                long newEndLba = newStartLba + (last.EndLba - last.StartLba);

                if (layout.Style == "GPT")
                {
                    // For GPT, both entry arrays and both headers are patched through
                    // UpdateGptEntry. A false return means the re-read values did not match.
                    if (!UpdateGptEntry(disk, layout, last.Index, newStartLba, newEndLba, sectorSize))
                    {
                        res.Failed = true;
                        res.Message = "Mise à jour de la table GPT impossible : la partition de récupération n'a pas été déplacée (les données d'origine sont intactes).";
                        return res;
                    }
                }
                else
                {
                    // MBR : nouvelle adresse LBA, adresses CHS marquées hors limites
                    byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                    // For MBR, Index serves as the slot among the four 16-byte entries starting at
                    // byte 446. Only the 32-bit start LBA at entry offset 8 is replaced. The
                    // sector count at offset 12 stays because the length is unchanged.
                    int off = 446 + last.Index * 16;
                    byte[] nb = BitConverter.GetBytes((uint)newStartLba);
                    nb.CopyTo(mbr, off + 8);
                    mbr[off + 1] = 0xFE; mbr[off + 2] = 0xFF; mbr[off + 3] = 0xFF;
                    mbr[off + 5] = 0xFE; mbr[off + 6] = 0xFF; mbr[off + 7] = 0xFF;
                    WriteSectors(disk, 0, mbr, sectorSize);
                    disk.Flush();
                    byte[] mbrBack = ReadSectors(disk, 0, 1, sectorSize);
                    if (BitConverter.ToUInt32(mbrBack, off + 8) != (uint)newStartLba)
                    {
                        res.Failed = true;
                        res.Message = "Le contrôle du MBR après déplacement a échoué.";
                        return res;
                    }
                }

                // Contrôle final de la table
                DiskLayout after = DiskLayout.Read(disk, diskBytes, sectorSize);
                // DiskLayout is parsed again from disk. The entry with the same Index must show
                // exactly the new start and end LBAs.
                LayoutPartition moved = null;
                foreach (LayoutPartition p in after.Partitions)
                    if (p.Index == last.Index) moved = p;
                if (moved == null || moved.StartLba != newStartLba || moved.EndLba != newEndLba)
                {
                    res.Failed = true;
                    res.Message = "Le contrôle de la table après déplacement a échoué.";
                    return res;
                }

                res.Applied = true;
                // The freed amount is the distance moved: new start minus old start.
                res.Message = "Partition de récupération déplacée en fin de disque : "
                    + PartitionInfo.FormatBytes((ulong)(newStart - last.StartBytes)) + " libérés juste derrière la partition Windows.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Déplacement de la partition de récupération impossible : " + e.Message;
                return res;
            }
        }

        /// <summary>
        /// Déplace les partitions situées APRÈS la partition Windows (récupération,
        /// EFI...) jusqu'à la fin du disque de destination : l'espace libre
        /// devient contigu derrière Windows. Chaque déplacement est vérifié octet
        /// pour octet (relecture complète des deux zones) avant toute modification
        /// de la table de partitions.
        /// </summary>
        public static GptFixResult MoveTailPartitionsToEnd(Stream disk, long diskBytes, int sectorSize, long windowsEndBytes, long maxTotalBytes)
        {
            GptFixResult res = new GptFixResult();
            try
            {
                DiskLayout layout = DiskLayout.Read(disk, diskBytes, sectorSize);
                if (layout.Style == "RAW" || layout.Partitions.Count == 0)
                {
                    res.Skipped = true;
                    res.Message = "Aucune table de partitions exploitable.";
                    return res;
                }
                // PlanTailMove does all the arithmetic and feasibility checks without writing;
                // this method only carries out the plan.
                TailMovePlan plan = PlanTailMove(layout, sectorSize, diskBytes, windowsEndBytes, maxTotalBytes);
                if (!plan.Feasible)
                {
                    res.Skipped = true;
                    res.Message = plan.Reason;
                    return res;
                }
                List<LayoutPartition> tails = plan.Tails;
                long[] newStarts = plan.NewStarts;
                // Kept for the final message: the freed space is the first tail's target minus its
                // original start.
                long firstOldStart = tails[0].StartBytes;
                int movedCount = 0;

                // De la dernière partition à la première : la place visée est libre
                for (int i = tails.Count - 1; i >= 0; i--, movedCount++)
                {
                    // movedCount grows in the loop's increment step. When a check fails inside the
                    // body, it therefore counts only tails that were both copied and re-entered in
                    // the table.
                    LayoutPartition t = tails[i];
                    long dst = newStarts[i];
                    // Each tail is copied, flushed and then fully re-read on both sides by
                    // SameRegion, so every tail costs one copy plus two complete reads before its
                    // table entry is touched.
                    CopyRegionBackward(disk, t.StartBytes, dst, t.LengthBytes);
                    disk.Flush();
                    if (!SameRegion(disk, t.StartBytes, dst, t.LengthBytes))
                    {
                        res.Failed = true;
                        res.Message = "Le contrôle de la copie a échoué : la table de partitions n'a pas été modifiée pour cette partition (les données d'origine sont intactes)."
                            + (movedCount > 0 ? " " + movedCount + " partition(s) déjà déplacée(s) restent valides à leur nouvelle place." : "");
                        return res;
                    }
                    long newStartLba = dst / sectorSize;
                    long newEndLba = newStartLba + (t.EndLba - t.StartLba);

                    if (layout.Style == "GPT")
                    {
                        if (!UpdateGptEntry(disk, layout, t.Index, newStartLba, newEndLba, sectorSize))
                        {
                            res.Failed = true;
                            res.Message = "Mise à jour de la table GPT impossible : la partition n'a pas été déplacée (les données d'origine sont intactes).";
                            return res;
                        }
                    }
                    else
                    {
                        // Same MBR patch as for the trailing recovery move: start LBA at entry
                        // offset 8 replaced, CHS bytes set to the out-of-range pattern, sector
                        // count unchanged. After the read-back, only the start field is compared.
                        byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                        int off = 446 + t.Index * 16;
                        BitConverter.GetBytes((uint)newStartLba).CopyTo(mbr, off + 8);
                        mbr[off + 1] = 0xFE; mbr[off + 2] = 0xFF; mbr[off + 3] = 0xFF;
                        mbr[off + 5] = 0xFE; mbr[off + 6] = 0xFF; mbr[off + 7] = 0xFF;
                        WriteSectors(disk, 0, mbr, sectorSize);
                        disk.Flush();
                        byte[] mbrBack = ReadSectors(disk, 0, 1, sectorSize);
                        if (BitConverter.ToUInt32(mbrBack, off + 8) != (uint)newStartLba)
                        {
                            res.Failed = true;
                            res.Message = "Le contrôle du MBR après déplacement a échoué.";
                            return res;
                        }
                    }
                }

                // Contrôle final de la table
                DiskLayout after = DiskLayout.Read(disk, diskBytes, sectorSize);
                // After all moves, the layout is read again. Every tail must appear under its
                // Index with the planned start and an unchanged length.
                for (int i = 0; i < tails.Count; i++)
                {
                    LayoutPartition found = null;
                    foreach (LayoutPartition p in after.Partitions)
                        if (p.Index == tails[i].Index) found = p;
                    if (found == null || found.StartBytes != newStarts[i] || found.LengthBytes != tails[i].LengthBytes)
                    {
                        res.Failed = true;
                        res.Message = "Le contrôle de la table après déplacement a échoué.";
                        return res;
                    }
                }

                res.Applied = true;
                // Singular or plural wording depends on movedCount.
                res.Message = movedCount + " partition" + (movedCount > 1 ? "s" : "") + " déplacée" + (movedCount > 1 ? "s" : "")
                    + " en fin de disque : " + PartitionInfo.FormatBytes((ulong)(newStarts[0] - firstOldStart))
                    + " libérés juste derrière la partition Windows.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Déplacement des partitions impossible : " + e.Message;
                return res;
            }
        }

        /// <summary>
        /// Plan de déplacement des partitions situées après la partition Windows
        /// vers la fin du disque de destination (lecture seule).
        /// </summary>
        public static TailMovePlan PlanTailMove(DiskLayout layout, int sectorSize, long diskBytes, long windowsEndBytes, long maxTotalBytes)
        {
            TailMovePlan p = new TailMovePlan();
            if (layout == null || layout.Style == "RAW" || layout.Partitions.Count == 0)
            {
                p.Reason = "Aucune table de partitions exploitable.";
                return p;
            }
            // Any partition starting at or after windowsEndBytes is a tail, whatever its type.
            // Sorting by starting LBA puts the lowest one at index 0.
            foreach (LayoutPartition part in layout.Partitions)
                if (part.StartBytes >= windowsEndBytes) p.Tails.Add(part);
            if (p.Tails.Count == 0)
            {
                p.Reason = "Aucune partition à déplacer après la partition Windows.";
                return p;
            }
            p.Tails.Sort(delegate(LayoutPartition a, LayoutPartition b) { return a.StartLba.CompareTo(b.StartLba); });
            foreach (LayoutPartition t in p.Tails)
            {
                // A single MBR extended partition among the tails rejects the whole plan.
                if (t.IsExtended) { p.Reason = "Une partition étendue MBR se trouve après Windows : déplacement non pris en charge."; return p; }
                p.TotalBytes += t.LengthBytes;
            }
            // maxTotalBytes caps how much data is moved; a total exactly equal to it is still
            // accepted.
            if (p.TotalBytes > maxTotalBytes)
            {
                p.Reason = "Les partitions situées après Windows occupent " + PartitionInfo.FormatBytes((ulong)p.TotalBytes) + " : trop volumineuses pour être déplacées automatiquement.";
                return p;
            }
            long trailBytes;
            // Same end limit as in MoveTrailingRecoveryToEnd: GPT last usable LBA + 1, or the disk
            // size capped at 0xFFFFFFFF sectors for MBR, rounded down to a sector.
            if (layout.Style == "GPT")
                trailBytes = (layout.LastUsableLba + 1) * (long)sectorSize;
            else
                trailBytes = Math.Min(diskBytes, 0xFFFFFFFFL * sectorSize);
            trailBytes -= trailBytes % sectorSize;

            const long align = 1048576; // 1 Mio
            p.NewStarts = new long[p.Tails.Count];
            // Tails are packed downward from the limit. Each target is the cursor minus the
            // length, rounded down to 1 MiB, and it becomes the cursor for the previous tail.
            // Example: with a 1000 MiB limit and tails of 100 MiB and 300.5 MiB, the second goes
            // to 699 MiB (699.5 rounded down) and the first to 599 MiB. Gaps under 1 MiB can
            // remain between them.
            long cursor = trailBytes;
            for (int i = p.Tails.Count - 1; i >= 0; i--)
            {
                long s = (cursor - p.Tails[i].LengthBytes) / align * align;
                p.NewStarts[i] = s;
                cursor = s;
            }
            // Au moins 64 Mio doivent rester libres derrière la partition de Windows
            if (p.NewStarts[0] <= p.Tails[0].StartBytes + 64L * 1024 * 1024)
            {
                // Reached when the first tail would not move by more than 64 MiB.
                p.Reason = "Pas assez d'espace libre derrière ces partitions pour les déplacer.";
                return p;
            }
            // No tail may land inside its own old range. Each NewStarts[i] must be at or past
            // Tails[i].EndBytes, so a copy never overlaps its own source.
            for (int i = 0; i < p.Tails.Count; i++)
                if (p.NewStarts[i] < p.Tails[i].EndBytes)
                {
                    p.Reason = "Pas assez d'espace libre pour déplacer ces partitions sans risque (la nouvelle place chevaucherait l'ancienne).";
                    return p;
                }
            p.Feasible = true;
            return p;
        }

        /// <summary>
        /// Read-only result of PlanLeftMove, used by MovePartitionLeft to decide where the
        /// partition goes.
        /// </summary>
        public sealed class LeftMovePlan
        {
            public bool Feasible;
            /// <summary>
            /// The partition whose start matched the requested byte offset.
            /// </summary>
            public LayoutPartition Part;
            /// <summary>
            /// Target offset, rounded up to 1 MiB.
            /// </summary>
            public long NewStartBytes;
            /// <summary>
            /// Bytes gained, equal to the old start minus NewStartBytes; at least 64 MiB whenever
            /// Feasible is true.
            /// </summary>
            public long GapBytes;
            public string Reason = "";
        }

        /// <summary>
        /// Plan de déplacement d'une partition vers le début du disque, juste
        /// après la précédente (ou l'en-tête GPT/MBR) : l'espace libre redevient
        /// contigu derrière elle, en un seul bloc.
        /// </summary>
        public static LeftMovePlan PlanLeftMove(DiskLayout layout, int sectorSize, long partStartBytes)
        {
            LeftMovePlan res = new LeftMovePlan();
            if (layout == null || layout.Style == "RAW" || layout.Partitions.Count == 0)
            {
                res.Reason = "Aucune table de partitions exploitable.";
                return res;
            }
            // Any extended partition anywhere on the disk blocks the plan, not only one near the
            // target.
            foreach (LayoutPartition p in layout.Partitions)
                if (p.IsExtended)
                {
                    res.Reason = "Ce disque MBR utilise des partitions étendues : déplacement non pris en charge.";
                    return res;
                }
            LayoutPartition part = null;
            // The partition is found by its exact byte start. If none matches, the plan is
            // refused.
            foreach (LayoutPartition p in layout.Partitions)
                if (p.StartBytes == partStartBytes) part = p;
            if (part == null) { res.Reason = "Partition introuvable sur le disque."; return res; }

            // The lowest allowed start begins at the GPT first usable LBA, or at 1 MiB for MBR. It
            // is then raised to the end of the nearest other partition that ends at or before this
            // partition's start.
            long firstAllowed = layout.Style == "GPT" ? layout.FirstUsableLba * (long)sectorSize : 1048576L;
            foreach (LayoutPartition p in layout.Partitions)
                if (p.Index != part.Index && p.EndBytes <= part.StartBytes && p.EndBytes > firstAllowed)
                    firstAllowed = p.EndBytes;
            const long align = 1048576L; // 1 Mio
            // Rounded up to 1 MiB. Example: a previous partition ending at 5000 MiB + 4096 bytes
            // and a partition starting at 8000 MiB give a new start of 5001 MiB and a gap of 2999
            // MiB.
            long newStart = ((firstAllowed + align - 1) / align) * align;
            long gap = part.StartBytes - newStart;
            // Less than 64 MiB gained counts as no usable space. This floor also keeps the gap
            // wider than the 16 MiB blocks that MovePartitionLeft copies forward.
            if (gap < 64L * 1024 * 1024)
            {
                res.Reason = "Aucun espace libre exploitable avant cette partition.";
                return res;
            }
            res.Feasible = true;
            res.Part = part;
            res.NewStartBytes = newStart;
            res.GapBytes = gap;
            return res;
        }

        /// <summary>
        /// Identité du disque (GUID GPT ou signature MBR) : un journal de reprise
        /// n'est utilisé que sur le disque qui l'a produit.
        /// </summary>
        private static string DiskIdentityHex(Stream disk, int sectorSize)
        {
            // For GPT, the 16-byte disk GUID at header offset 56 is returned as 32 hex digits.
            // Otherwise the four bytes at MBR offset 440 are returned with the prefix "MBR", so
            // the two kinds never compare equal.
            byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
            if (HasGptSignature(hdr))
                return BitConverter.ToString(hdr, 56, 16).Replace("-", "");
            byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
            return ("MBR" + BitConverter.ToString(mbr, 440, 4)).Replace("-", "");
        }

        /// <summary>
        /// NTFS stocke le LBA absolu de la partition dans ses secteurs de boot
        /// (début et sauvegarde en dernier secteur) : on le met à jour après le
        /// déplacement.
        /// </summary>
        private static void FixNtfsHiddenSectors(Stream disk, long newStartLba, int sectorSize)
        {
            // Acts only when bytes 3..6 of the boot sector read "NTFS". The hidden-sectors field
            // at offset 28 is 32 bits wide, so it is written only when the new start fits below
            // 2^32 sectors.
            byte[] vbr = ReadSectors(disk, newStartLba, 1, sectorSize);
            if (vbr.Length < 48 || vbr[3] != 0x4E || vbr[4] != 0x54 || vbr[5] != 0x46 || vbr[6] != 0x53)
                return;
            // Offset 40 holds the volume's 64-bit total sector count. The sector that far past the
            // start is patched the same way, provided it also carries the NTFS tag.
            long total = BitConverter.ToInt64(vbr, 40);
            if (newStartLba <= 0xFFFFFFFFL)
            {
                BitConverter.GetBytes((uint)newStartLba).CopyTo(vbr, 28);
                WriteSectors(disk, newStartLba, vbr, sectorSize);
            }
            long backupLba = newStartLba + total;
            if (total > 0)
            {
                byte[] bak = ReadSectors(disk, backupLba, 1, sectorSize);
                if (bak.Length >= 48 && bak[3] == 0x4E && bak[4] == 0x54 && bak[5] == 0x46 && bak[6] == 0x53
                    && newStartLba <= 0xFFFFFFFFL)
                {
                    BitConverter.GetBytes((uint)newStartLba).CopyTo(bak, 28);
                    WriteSectors(disk, backupLba, bak, sectorSize);
                }
            }
            disk.Flush();
        }

        /// <summary>
        /// Déplace la partition entière vers le début du disque de destination par
        /// copie vers l'avant, par blocs de 16 Mio.
        /// Rien n'est modifié dans la table tant que la copie complète n'a pas été
        /// relue et vérifiée : une coupure de courant avant l'étape GPT/MBR laisse
        /// la table intacte, et le journal permet de reprendre la copie.
        /// </summary>
        public static GptFixResult MovePartitionLeft(Stream disk, long diskBytes, int sectorSize, long partStartBytes, string journalPath, Action<long, long> progress)
        {
            // Every path returns a result instead of throwing. On an exception, the message tells
            // the user to rerun the call when a journal path is given.
            GptFixResult res = new GptFixResult();
            try
            {
                // The plan comes from the current table and the identity from the current headers.
                // Both are compared with the journal before any earlier progress is reused.
                DiskLayout layout = DiskLayout.Read(disk, diskBytes, sectorSize);
                LeftMovePlan plan = PlanLeftMove(layout, sectorSize, partStartBytes);
                string ident = DiskIdentityHex(disk, sectorSize);
                long oldStart = partStartBytes;

                // Point de contrôle : une opération interrompue repart de la
                // dernière copie vérifiée grâce au journal.
                long resumedNewStart = 0, resumedLen = 0, resumedDone = 0;
                // SHA-256 of each completed 16 MiB block from an earlier run, in block order.
                // resumedDone is the byte count those blocks cover; both stay empty or zero on a
                // fresh start.
                var resumedHashes = new List<string>();
                LayoutPartition part = null;
                // When no plan is possible, a journal written on this disk for this same source
                // start can still drive the move with its recorded target. This holds only if the
                // partition found at that start has the journaled length.
                if (!plan.Feasible)
                {
                    if (journalPath != null && ReadLeftJournal(journalPath, out string jIdent, out long jOld, out long jNew, out long jLen, out long jDone, out List<string> jHashes)
                        && jIdent == ident && jOld == partStartBytes)
                    {
                        // copie déjà commencée : le journal fait foi
                        foreach (LayoutPartition p in layout.Partitions)
                            if (p.StartBytes == jOld) part = p;
                        if (part != null && part.LengthBytes == jLen)
                        {
                            resumedNewStart = jNew; resumedLen = jLen;
                            resumedDone = jDone; resumedHashes = jHashes;
                        }
                        else part = null;
                    }
                    if (part == null)
                    {
                        res.Skipped = true;
                        res.Message = plan.Reason;
                        return res;
                    }
                }
                else
                {
                    part = plan.Part;
                    resumedNewStart = plan.NewStartBytes;
                    resumedLen = part.LengthBytes;
                    // la progression enregistrée vaut aussi pour un plan recalculé
                    // (même disque, même source, même longueur)
                    if (journalPath != null && ReadLeftJournal(journalPath, out string jIdent, out long jOld, out long jNew, out long jLen, out long jDone, out List<string> jHashes)
                        && jIdent == ident && jOld == oldStart && jNew == resumedNewStart && jLen == resumedLen)
                    {
                        // Reached only when the journal matches on every field, including the
                        // target. Any mismatch starts at zero, and the first block then rewrites
                        // the journal.
                        resumedDone = jDone;
                        resumedHashes = jHashes;
                    }
                }
                long newStart = resumedNewStart;
                long length = part.LengthBytes;

                // Une partition chiffrée (BitLocker) n'est pas déplacée. Sans
                // reprise de journal, le secteur de boot doit être NTFS.
                byte[] bootChk = ReadSectors(disk, oldStart / sectorSize, 1, sectorSize);
                // The boot sector is read at the old start. Once a resumed copy has passed the
                // gap, that sector may already hold relocated data, so the NTFS test below is
                // waived when resumedDone > 0. The BitLocker tag "-FVE-FS-" at bytes 3..10 still
                // rejects the move.
                if (bootChk.Length > 11 && System.Text.Encoding.ASCII.GetString(bootChk, 3, 8) == "-FVE-FS-")
                {
                    res.Failed = true;
                    res.Message = "Cette partition est chiffrée par BitLocker : elle n'est pas déplacée (déchiffrez-la d'abord).";
                    return res;
                }
                bool srcNtfs = bootChk.Length > 11 && bootChk[3] == 0x4E && bootChk[4] == 0x54 && bootChk[5] == 0x46 && bootChk[6] == 0x53;
                if (resumedDone == 0 && !srcNtfs)
                {
                    res.Failed = true;
                    res.Message = "Le système de fichiers de cette partition n'est pas du NTFS reconnu (ou une copie précédente a été interrompue sans journal) : déplacement refusé par sécurité.";
                    return res;
                }

                // Copie vers l'avant, bloc à bloc, avec manifeste SHA-256 des
                // blocs copiés.
                byte[] buf = new byte[16 * 1024 * 1024];
                // Two 16 MiB buffers: one for the block being copied and one for its re-read. This
                // block size must stay equal to the 16 MiB used by ReadLeftJournal and by the
                // final check, since hash j is matched to block j by position.
                byte[] chk = new byte[16 * 1024 * 1024];
                // Resumption restarts at the recorded byte count rounded down to a whole sector.
                // After full 16 MiB blocks it is already aligned.
                long done = resumedDone - (resumedDone % sectorSize);
                // Forward copy: because the gap is at least 64 MiB, a block written at
                // newStart+done ends before oldStart+done. It can only overwrite source bytes that
                // were already copied. Example: with a 64 MiB gap and done = 0, the write covers
                // newStart..newStart+16 MiB, while the unread source begins 64 MiB higher.
                while (done < length)
                {
                    int n = (int)Math.Min((long)buf.Length, length - done);
                    // Each block is read, written, flushed and read back. A byte mismatch or an
                    // I/O error is retried up to IoMaxRetries more times with growing pauses, then
                    // rethrown to the outer catch, which leaves the journal in place for a later
                    // run.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            ReadFully(disk, oldStart + done, buf, n);
                            disk.Seek(newStart + done, SeekOrigin.Begin);
                            disk.Write(buf, 0, n);
                            disk.Flush();
                            // Relecture : chaque bloc est vérifié avant de passer
                            // au suivant
                            ReadFully(disk, newStart + done, chk, n);
                            for (int k = 0; k < n; k++)
                                if (buf[k] != chk[k]) throw new IOException("Écart détecté à la relecture après écriture.");
                            break;
                        }
                        catch (Exception)
                        {
                            if (attempt >= IoMaxRetries) throw;
                            System.Threading.Thread.Sleep(250 * (attempt + 1));
                        }
                    }
                    // The hash is taken from buf, whose bytes have just been confirmed on disk.
                    // The journal line is appended only after the block is finished, so each
                    // recorded hash stands for a completed block.
                    string dig = Sha256Hex(buf, n);
                    resumedHashes.Add(dig);
                    done += n;
                    if (journalPath != null) AppendLeftJournal(journalPath, ident, oldStart, newStart, length, resumedHashes.Count, dig);
                    // Progress is scaled over twice the length: the copy reports 0..length and the
                    // final check length..2×length.
                    if (progress != null) progress(done, length * 2);
                }

                // Contrôle final complet par empreintes SHA-256
                int j = 0;
                // The destination is read again in the same 16 MiB steps, and each block's SHA-256
                // must equal the manifest entry at the same position; a missing entry also fails.
                // On failure the journal is deleted, so the next attempt starts from zero.
                for (long off = 0; off < length; off += 16L * 1024 * 1024)
                {
                    int chunk = (int)Math.Min(16L * 1024 * 1024, length - off);
                    ReadFully(disk, newStart + off, chk, chunk);
                    if (j >= resumedHashes.Count || Sha256Hex(chk, chunk) != resumedHashes[j])
                    {
                        res.Failed = true;
                        res.Message = "Contrôle d'intégrité final (empreinte SHA-256) échoué au bloc " + (j + 1)
                            + " : la table n'a pas été modifiée, la partition d'origine reste utilisable.";
                        if (journalPath != null) try { File.Delete(journalPath); } catch { }
                        return res;
                    }
                    j++;
                    if (progress != null) progress(length + off + chunk, length * 2);
                }

                // Table and boot-sector edits happen only after the full hash check. The new end
                // keeps the old sector count.
                long newStartLba = newStart / sectorSize;
                long newEndLba = newStartLba + (part.EndLba - part.StartLba);

                if (layout.Style == "GPT")
                {
                    if (!UpdateGptEntry(disk, layout, part.Index, newStartLba, newEndLba, sectorSize))
                    {
                        res.Failed = true;
                        res.Message = "Mise à jour de la table GPT impossible : la partition reste à son ancienne place (copie vérifiée conservée, reprise possible).";
                        return res;
                    }
                }
                else
                {
                    byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                    int off = 446 + part.Index * 16;
                    BitConverter.GetBytes((uint)newStartLba).CopyTo(mbr, off + 8);
                    mbr[off + 1] = 0xFE; mbr[off + 2] = 0xFF; mbr[off + 3] = 0xFF;
                    mbr[off + 5] = 0xFE; mbr[off + 6] = 0xFF; mbr[off + 7] = 0xFF;
                    WriteSectors(disk, 0, mbr, sectorSize);
                    disk.Flush();
                    byte[] back = ReadSectors(disk, 0, 1, sectorSize);
                    if (BitConverter.ToUInt32(back, off + 8) != (uint)newStartLba)
                    {
                        res.Failed = true;
                        res.Message = "Le contrôle du MBR après déplacement a échoué.";
                        return res;
                    }
                }

                // The NTFS hidden-sectors fields are updated after the table entry. Volumes
                // without the NTFS tag are not touched.
                FixNtfsHiddenSectors(disk, newStartLba, sectorSize);

                // The journal is removed only once the re-read layout shows the partition at the
                // new start with the same length. On any earlier failure it stays on disk so the
                // same call can resume.
                DiskLayout after = DiskLayout.Read(disk, diskBytes, sectorSize);
                LayoutPartition mp = null;
                foreach (LayoutPartition p in after.Partitions)
                    if (p.Index == part.Index) mp = p;
                if (mp == null || mp.StartBytes != newStart || mp.LengthBytes != length)
                {
                    res.Failed = true;
                    res.Message = "Le contrôle de la table après déplacement a échoué.";
                    return res;
                }
                if (journalPath != null) try { File.Delete(journalPath); } catch { }

                res.Applied = true;
                res.Message = "Partition déplacée de " + PartitionInfo.FormatBytes((ulong)(oldStart - newStart))
                    + " vers le début du disque (copie vérifiée bloc par bloc) : cet espace est maintenant libre derrière elle.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Déplacement de la partition interrompu : " + e.Message
                    + (journalPath != null ? " Relancez la même opération : elle reprend là où elle s'est arrêtée (aucune donnée perdue tant que la table n'a pas été mise à jour)." : "");
                return res;
            }
        }

        /// <summary>
        /// Uppercase hex of the SHA-256 over the first n bytes: 64 characters, the exact length
        /// ReadLeftJournal requires for h= lines.
        /// </summary>
        private static string Sha256Hex(byte[] buf, int n)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(buf, 0, n)).Replace("-", "");
        }

        /// <summary>
        /// Plain-text journal: header lines id, old, new and len, then one h= line per finished
        /// block. On the first block (count 1), or when the file is missing, the header is written
        /// anew, which also drops any older content; after that each call appends one hash.
        /// </summary>
        private static void AppendLeftJournal(string path, string ident, long oldStart, long newStart, long len, int count, string hash)
        {
            if (count == 1 || !File.Exists(path))
                File.WriteAllText(path, "id=" + ident + "\r\nold=" + oldStart + "\r\nnew=" + newStart + "\r\nlen=" + len + "\r\n");
            File.AppendAllText(path, "h=" + hash + "\r\n");
        }

        /// <summary>
        /// Parses key=value lines and ignores lines without a key. Exactly four header lines must
        /// be seen, hash lines whose value is not 64 characters are skipped, and any parse or I/O
        /// error yields false. done is derived as hashes × 16 MiB, capped at len. For example, 3
        /// hashes on a 40 MiB partition give min(40, 48) = 40 MiB.
        /// </summary>
        private static bool ReadLeftJournal(string path, out string ident, out long oldStart, out long newStart, out long len, out long done, out List<string> hashes)
        {
            ident = ""; oldStart = newStart = len = done = 0; hashes = new List<string>();
            try
            {
                if (!File.Exists(path)) return false;
                int found = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    int p2 = line.IndexOf('=');
                    if (p2 <= 0) continue;
                    string key = line.Substring(0, p2), val = line.Substring(p2 + 1).Trim();
                    if (key == "id") { ident = val; found++; }
                    else if (key == "old") { oldStart = long.Parse(val); found++; }
                    else if (key == "new") { newStart = long.Parse(val); found++; }
                    else if (key == "len") { len = long.Parse(val); found++; }
                    else if (key == "h" && val.Length == 64) hashes.Add(val);
                }
                if (found != 4) return false;
                done = Math.Min(len, (long)hashes.Count * (16L * 1024 * 1024));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Comparaison octet par octet de deux zones du disque.</summary>
        private static bool SameRegion(Stream disk, long a, long b, long length)
        {
            // Compares in 8 MiB steps and returns false at the first differing byte. A short read
            // throws through ReadFully instead of returning false.
            byte[] bufA = new byte[8 * 1024 * 1024];
            byte[] bufB = new byte[8 * 1024 * 1024];
            long off = 0;
            while (off < length)
            {
                int n = (int)Math.Min((long)bufA.Length, length - off);
                ReadFully(disk, a + off, bufA, n);
                ReadFully(disk, b + off, bufB, n);
                for (int i = 0; i < n; i++)
                    if (bufA[i] != bufB[i]) return false;
                off += n;
            }
            return true;
        }

        /// <summary>
        /// Loops until n bytes are in buf, since Stream.Read may return fewer bytes than requested.
        /// A zero or negative return ends with IOException, and unlike ReadSectors there is no
        /// retry.
        /// </summary>
        private static void ReadFully(Stream disk, long offset, byte[] buf, int n)
        {
            disk.Seek(offset, SeekOrigin.Begin);
            int got = 0;
            while (got < n)
            {
                int r = disk.Read(buf, got, n - got);
                if (r <= 0) throw new IOException("Lecture incomplète pendant le contrôle de la copie.");
                got += r;
            }
        }

        /// <summary>Recopie du haut vers le bas : sûre quand les zones se chevauchent.</summary>
        private static void CopyRegionBackward(Stream disk, long src, long dst, long length)
        {
            // Works from the end of the region toward its start in 16 MiB blocks, so a partial
            // block comes last, at offset 0. Example: a 40 MiB region is handled as blocks at 24,
            // 8 and 0 MiB with sizes 16, 16 and 8 MiB. Each block is read whole before it is
            // written and is retried as a unit; callers flush afterwards.
            byte[] buf = new byte[16 * 1024 * 1024];
            long remaining = length;
            while (remaining > 0)
            {
                int n = (int)Math.Min((long)buf.Length, remaining);
                long off = remaining - n;
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        disk.Seek(src + off, SeekOrigin.Begin);
                        int got = 0;
                        while (got < n)
                        {
                            int r = disk.Read(buf, got, n - got);
                            if (r <= 0) throw new IOException("Lecture incomplète pendant le déplacement de la partition.");
                            got += r;
                        }
                        disk.Seek(dst + off, SeekOrigin.Begin);
                        disk.Write(buf, 0, n);
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt >= IoMaxRetries) throw;
                        System.Threading.Thread.Sleep(250 * (attempt + 1));
                    }
                }
                remaining -= n;
            }
        }

        /// <summary>
        /// Met à jour les deux entrées GPT (tables jumelles, primaire et secours),
        /// recalcule les deux CRC puis relit pour vérifier.
        /// </summary>
        private static bool UpdateGptEntry(Stream disk, DiskLayout layout, int index, long newStartLba, long newEndLba, int sectorSize)
        {
            // Reads the primary entry array and changes only the first and last LBA (entry offsets
            // 32 and 40) of the given slot. It computes one CRC, which both arrays and both
            // headers then carry.
            long tableSectors = layout.EntriesSectors;
            int tableBytes = (int)(layout.NumEntries * layout.EntrySize);

            byte[] table = ReadSectors(disk, layout.EntriesLba, tableSectors, sectorSize);
            int entryOff = (int)(index * (long)layout.EntrySize);
            WriteInt64(table, entryOff + 32, newStartLba);
            WriteInt64(table, entryOff + 40, newEndLba);
            uint crc = Crc32(table, 0, tableBytes);

            // The primary header comes from sector 1 on disk rather than from the layout, so its
            // other fields keep their on-disk values.
            byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
            long deviceLastLba = layout.DiskBytes / sectorSize - 1;

            // Table et en-tête de secours d'abord, l'en-tête principal ensuite
            long altLba = layout.AltLba;
            bool backupUpdated = false;
            // The backup is patched only when its LBA lies inside the device, its header is valid,
            // and its array fits between LBA 2 and the backup header. Otherwise only the primary
            // copy changes, and the check below skips the backup.
            if (altLba > 1 && altLba <= deviceLastLba)
            {
                byte[] alt = ReadSectors(disk, altLba, 1, sectorSize);
                if (HasGptSignature(alt) && HeaderCrcOk(alt, layout.HeaderSize))
                {
                    long backupTableStart = BitConverter.ToInt64(alt, 72);
                    if (backupTableStart > 1 && backupTableStart + tableSectors <= altLba)
                    {
                        WriteSectors(disk, backupTableStart, table, sectorSize);
                        BitConverter.GetBytes(crc).CopyTo(alt, 88);
                        SetHeaderCrc(alt, layout.HeaderSize);
                        WriteSectors(disk, altLba, alt, sectorSize);
                        backupUpdated = true;
                    }
                }
            }
            // The backup writes are flushed before the primary array and header are rewritten.
            disk.Flush();

            WriteSectors(disk, layout.EntriesLba, table, sectorSize);
            BitConverter.GetBytes(crc).CopyTo(hdr, 88);
            SetHeaderCrc(hdr, layout.HeaderSize);
            WriteSectors(disk, 1, hdr, sectorSize);
            disk.Flush();

            // Contrôle : relecture des en-têtes et CRC
            byte[] hdrBack = ReadSectors(disk, 1, 1, sectorSize);
            // The check re-reads the primary header and array. The header CRC must be valid, the
            // stored array CRC must equal the new one, and the re-read array must hash to it. The
            // backup header is checked only if it was written.
            byte[] tblBack = ReadSectors(disk, layout.EntriesLba, tableSectors, sectorSize);
            bool ok = HasGptSignature(hdrBack) && HeaderCrcOk(hdrBack, layout.HeaderSize)
                && BitConverter.ToUInt32(hdrBack, 88) == crc
                && Crc32(tblBack, 0, tableBytes) == crc;
            if (ok && backupUpdated)
            {
                byte[] altBack = ReadSectors(disk, altLba, 1, sectorSize);
                ok = HasGptSignature(altBack) && HeaderCrcOk(altBack, layout.HeaderSize)
                    && BitConverter.ToUInt32(altBack, 88) == crc;
            }
            return ok;
        }

        /// <summary>
        /// A 16-byte MBR partition entry counts as empty only when every byte is zero.
        /// </summary>
        private static bool IsEmptyEntry(byte[] mbr, int offset)
        {
            for (int i = 0; i < 16; i++)
                if (mbr[offset + i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Après la réécriture des partitions de fin, remplace l'ancienne adresse
        /// de chacune d'elles par la NOUVELLE dans la table GPT principale (CRC
        /// recalculés) ou dans le MBR.
        /// </summary>
        public static GptFixResult RemapPartitionStarts(Stream disk, long diskBytes, int sectorSize, List<ShrinkTail> moves)
        {
            GptFixResult res = new GptFixResult();
            try
            {
                // GPT is used when sector 1 carries its signature; otherwise the MBR in sector 0
                // is edited.
                byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
                int replaced = 0;
                if (HasGptSignature(hdr))
                {
                    uint headerSize = BitConverter.ToUInt32(hdr, 12);
                    if (headerSize < 92 || headerSize > sectorSize || !HeaderCrcOk(hdr, (int)headerSize))
                    {
                        res.Failed = true; res.Message = "en-tête GPT non valide";
                        return res;
                    }
                    long entriesLba = BitConverter.ToInt64(hdr, 72);
                    uint numEntries = BitConverter.ToUInt32(hdr, 80);
                    uint entrySize = BitConverter.ToUInt32(hdr, 84);
                    // Entry arrays outside 1..4096 entries of 128..1024 bytes are refused as
                    // Failed before anything is read from the array.
                    if (numEntries == 0 || numEntries > 4096 || entrySize < 128 || entrySize > 1024)
                    {
                        res.Failed = true; res.Message = "structure GPT inhabituelle";
                        return res;
                    }
                    long tableBytes = numEntries * (long)entrySize;
                    long tableSectors = (tableBytes + sectorSize - 1) / sectorSize;
                    byte[] table = ReadSectors(disk, entriesLba, tableSectors, sectorSize);
                    // Each move is matched to the first entry whose starting LBA equals its old
                    // start, and the length is kept. Example: an entry 2,000,000..2,999,999 moved
                    // to 5,000,000 becomes 5,000,000..5,999,999.
                    foreach (ShrinkTail t in moves)
                    {
                        long oldLba = t.OldStartBytes / sectorSize;
                        long newLba = t.NewStartBytes / sectorSize;
                        for (int i = 0; i < numEntries; i++)
                        {
                            int off = (int)(i * (long)entrySize);
                            if (BitConverter.ToInt64(table, off + 32) == oldLba)
                            {
                                long len = BitConverter.ToInt64(table, off + 40) - oldLba;
                                WriteInt64(table, off + 32, newLba);
                                WriteInt64(table, off + 40, newLba + len);
                                replaced++;
                                break;
                            }
                        }
                    }
                    if (replaced != moves.Count)
                    {
                        res.Failed = true;
                        res.Message = "partition de fin introuvable dans la table copiée (" + replaced + "/" + moves.Count + ")";
                        return res;
                    }
                    // Reached only when every move found an entry. Only the primary array and
                    // header are rewritten, and the array CRC is stored in the header before the
                    // header CRC is recomputed.
                    WriteSectors(disk, entriesLba, table, sectorSize);
                    byte[] crcB = BitConverter.GetBytes(Crc32(table, 0, (int)tableBytes));
                    Array.Copy(crcB, 0, hdr, 88, 4);
                    SetHeaderCrc(hdr, (int)headerSize);
                    WriteSectors(disk, 1, hdr, sectorSize);
                    disk.Flush();
                }
                else
                {
                    byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                    if (mbr[510] != 0x55 || mbr[511] != 0xAA)
                    {
                        res.Failed = true; res.Message = "aucune table de partitions lisible";
                        return res;
                    }
                    // For MBR, only entries with a non-zero type byte are candidates, and only the
                    // 32-bit start LBA at entry offset 8 changes.
                    foreach (ShrinkTail t in moves)
                    {
                        uint oldLba = (uint)(t.OldStartBytes / sectorSize);
                        for (int i = 0; i < 4; i++)
                        {
                            int off = 446 + i * 16;
                            if (mbr[off + 4] != 0 && BitConverter.ToUInt32(mbr, off + 8) == oldLba)
                            {
                                Array.Copy(BitConverter.GetBytes((uint)(t.NewStartBytes / sectorSize)), 0, mbr, off + 8, 4);
                                replaced++;
                                break;
                            }
                        }
                    }
                    // A single unmatched move leaves the MBR unwritten.
                    if (replaced != moves.Count)
                    {
                        res.Failed = true;
                        res.Message = "partition de fin introuvable dans le MBR copié (" + replaced + "/" + moves.Count + ")";
                        return res;
                    }
                    WriteSectors(disk, 0, mbr, sectorSize);
                    disk.Flush();
                }
                res.Applied = true;
                res.Message = replaced + " partition(s) de fin replacée(s) au bout du disque de destination.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = e.Message;
                return res;
            }
        }

        /// <summary>
        /// Contrôles en lecture seule du GPT restauré.
        /// Retourne une liste d'anomalies (vide = tout est cohérent).
        /// </summary>
        public static List<string> ValidateGpt(Stream s, long diskSize, int sectorSize)
        {
            // Never writes; each problem found becomes one message. Checking stops early only
            // where later fields could not be read meaningfully: missing signature, bad header
            // size, or an impossible entry array.
            List<string> issues = new List<string>();
            long deviceLastLba = diskSize / sectorSize - 1;

            byte[] mbr = ReadSectors(s, 0, 1, sectorSize);
            if (mbr[510] != 0x55 || mbr[511] != 0xAA) issues.Add("MBR de protection absent");

            byte[] hdr = ReadSectors(s, 1, 1, sectorSize);
            if (!HasGptSignature(hdr)) { issues.Add("en-tête GPT principal absent"); return issues; }
            int headerSize = (int)BitConverter.ToUInt32(hdr, 12);
            if (headerSize < 92 || headerSize > sectorSize) { issues.Add("taille d'en-tête GPT invalide"); return issues; }
            if (!HeaderCrcOk(hdr, headerSize)) issues.Add("somme de contrôle de l'en-tête principal fausse");

            long altLba = BitConverter.ToInt64(hdr, 32);
            long firstUsable = BitConverter.ToInt64(hdr, 40);
            long lastUsable = BitConverter.ToInt64(hdr, 48);
            long entriesLba = BitConverter.ToInt64(hdr, 72);
            uint numEntries = BitConverter.ToUInt32(hdr, 80);
            uint entriesCrc = BitConverter.ToUInt32(hdr, 88);
            // The backup header is expected exactly on the last sector. The usable range must end
            // within the device and start before it ends.
            if (altLba != deviceLastLba) issues.Add("l'en-tête de sauvegarde n'est pas à la fin du disque");
            if (lastUsable > deviceLastLba || firstUsable >= lastUsable) issues.Add("zone utilisable incohérente");
            uint entrySize = BitConverter.ToUInt32(hdr, 84);
            if (entrySize < 128 || numEntries == 0 || numEntries > 4096 || entrySize > 1024) { issues.Add("table d'entrées invalide"); return issues; }
            long tableBytes = numEntries * (long)entrySize;
            long tableSectors = (tableBytes + sectorSize - 1) / sectorSize;
            byte[] table = ReadSectors(s, entriesLba, tableSectors, sectorSize);
            if (Crc32(table, 0, (int)tableBytes) != entriesCrc) issues.Add("somme de contrôle de la table de partitions fausse");
            // Used entries are those with a non-zero type GUID. Each must lie within
            // firstUsable..lastUsable with end ≥ start. The number in the message is the 1-based
            // slot, not a count of used entries.
            int used = 0;
            for (int i = 0; i < numEntries; i++)
            {
                int o = (int)(i * (long)entrySize);
                bool empty = true;
                for (int k = 0; k < 16; k++) if (table[o + k] != 0) { empty = false; break; }
                if (empty) continue;
                used++;
                long start = BitConverter.ToInt64(table, o + 32);
                long end = BitConverter.ToInt64(table, o + 40);
                if (start < firstUsable || end > lastUsable || end < start)
                    issues.Add("partition " + (i + 1) + " hors de la zone utilisable");
            }
            if (used == 0) issues.Add("aucune partition définie");

            // En-tête de sauvegarde (CRC seulement)
            if (altLba == deviceLastLba)
            {
                // Only a backup header at the expected place is examined, and only its signature,
                // size and CRC. Its fields are not compared with the primary's.
                byte[] alt = ReadSectors(s, altLba, 1, sectorSize);
                if (!HasGptSignature(alt)) issues.Add("en-tête de sauvegarde illisible");
                else
                {
                    int altHeaderSize = (int)BitConverter.ToUInt32(alt, 12);
                    if (altHeaderSize < 92 || altHeaderSize > sectorSize || !HeaderCrcOk(alt, altHeaderSize))
                        issues.Add("somme de contrôle de l'en-tête de sauvegarde fausse");
                }
            }
            return issues;
        }

        public static List<string> ValidateMbr(byte[] mbr)
        {
            // Checks an in-memory MBR of at least 512 bytes. It requires the 55AA marker, some
            // non-zero byte in the 440-byte boot code area, at least one used entry and exactly
            // one active (0x80) entry. A type 0xEE entry is reported as a GPT disk.
            List<string> issues = new List<string>();
            if (mbr.Length < 512 || mbr[510] != 0x55 || mbr[511] != 0xAA) { issues.Add("signature 55AA absente"); return issues; }
            bool code = false;
            for (int i = 0; i < 440; i++) if (mbr[i] != 0) { code = true; break; }
            if (!code) issues.Add("code de démarrage absent");
            int bootable = 0, used = 0;
            for (int i = 0; i < 4; i++)
            {
                int off = 446 + i * 16;
                if (mbr[off + 4] == 0) continue;
                used++;
                if (mbr[off] == 0x80) bootable++;
                if (mbr[off + 4] == 0xEE) issues.Add("disque GPT et non MBR");
            }
            if (used == 0) issues.Add("aucune partition");
            if (bootable == 0) issues.Add("aucune partition active");
            if (bootable > 1) issues.Add("plusieurs partitions actives");
            return issues;
        }

        internal static bool HasGptSignature(byte[] sector)
        {
            // Compares the first 8 bytes with ASCII "EFI PART".
            byte[] sig = System.Text.Encoding.ASCII.GetBytes("EFI PART");
            for (int i = 0; i < 8; i++) if (sector[i] != sig[i]) return false;
            return true;
        }

        internal static bool HeaderCrcOk(byte[] sector, int headerSize)
        {
            // The CRC stored at offset 16 was computed with its own field zeroed. The check
            // therefore works on a copy of the first headerSize bytes and leaves the sector
            // unchanged.
            uint stored = BitConverter.ToUInt32(sector, 16);
            byte[] tmp = new byte[headerSize];
            Array.Copy(sector, tmp, headerSize);
            tmp[16] = 0; tmp[17] = 0; tmp[18] = 0; tmp[19] = 0;
            return Crc32(tmp, 0, headerSize) == stored;
        }

        internal static void SetHeaderCrc(byte[] sector, int headerSize)
        {
            // Zeroes the CRC field in place, hashes the first headerSize bytes and stores the
            // result there. It must be the last edit before the header is written.
            sector[16] = 0; sector[17] = 0; sector[18] = 0; sector[19] = 0;
            uint crc = Crc32(sector, 0, headerSize);
            byte[] b = BitConverter.GetBytes(crc);
            Array.Copy(b, 0, sector, 16, 4);
        }

        internal static void WriteInt64(byte[] buf, int offset, long value)
        {
            // Copies the 8 bytes of value into buf at offset, in BitConverter's byte order.
            byte[] b = BitConverter.GetBytes(value);
            Array.Copy(b, 0, buf, offset, 8);
        }

        internal static byte[] ReadSectors(Stream s, long lba, long count, int sectorSize)
        {
            // Reads count sectors from lba into a new buffer. On any exception the whole read
            // restarts from the seek after a pause of 250 ms × the attempt number, until the
            // seventh failure is rethrown.
            byte[] data = new byte[count * sectorSize];
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    s.Seek(lba * sectorSize, SeekOrigin.Begin);
                    int total = 0;
                    while (total < data.Length)
                    {
                        int got = s.Read(data, total, data.Length - total);
                        if (got <= 0) throw new IOException("Lecture incomplète du secteur " + lba + ".");
                        total += got;
                    }
                    return data;
                }
                catch (Exception)
                {
                    if (attempt >= IoMaxRetries) throw;
                    System.Threading.Thread.Sleep(250 * (attempt + 1));
                }
            }
        }

        internal static void WriteSectors(Stream s, long lba, byte[] data, int sectorSize)
        {
            // Writes the whole buffer, which may span several sectors, starting at lba. It retries
            // like ReadSectors and leaves flushing to the caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    s.Seek(lba * sectorSize, SeekOrigin.Begin);
                    s.Write(data, 0, data.Length);
                    return;
                }
                catch (Exception)
                {
                    if (attempt >= IoMaxRetries) throw;
                    System.Threading.Thread.Sleep(250 * (attempt + 1));
                }
            }
        }

        /// <summary>
        /// Une copie bloc à bloc recopie aussi l'identité du disque (GUID de
        /// disque GPT, signature MBR) : deux disques branchés ensemble avec la
        /// même identité entrent en conflit. On régénère donc le GUID (GPT) ou la
        /// signature (MBR) sur le disque de destination.
        /// Ne touche ni aux données, ni aux GUID de partition.
        /// </summary>
        public static IdentityResult RegenerateIdentity(Stream disk, long diskBytes, int sectorSize)
        {
            IdentityResult res = new IdentityResult();
            try
            {
                // Needs at least 34 sectors of at least 512 bytes before anything is read.
                if (sectorSize < 512 || diskBytes < (long)sectorSize * 34)
                {
                    res.Skipped = true;
                    res.Message = "Disque trop petit ou secteur invalide.";
                    return res;
                }
                byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
                // GPT takes priority when sector 1 has its signature. A valid MBR whose first
                // entry is not the protective type 0xEE gets a new signature. A protective MBR
                // without a GPT header is left alone.
                if (HasGptSignature(hdr))
                    return RegenerateGptDiskGuid(disk, hdr, diskBytes, sectorSize, res);
                if (mbr[510] == 0x55 && mbr[511] == 0xAA && mbr[450] != 0xEE)
                    return RegenerateMbrSignature(disk, mbr, sectorSize, res);

                res.Skipped = true;
                res.Message = (mbr[510] == 0x55 && mbr[511] == 0xAA)
                    ? "MBR protecteur sans en-tête GPT valide : aucune modification."
                    : "Disque non initialisé : aucune identité à renouveler.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Renouvellement de l'identité du disque impossible : " + e.Message;
                return res;
            }
        }

        /// <summary>
        /// Remet sur le disque l'identité d'origine rendue par RegenerateIdentity
        /// (Previous) : le GUID GPT ou la signature MBR.
        /// </summary>
        public static IdentityResult RestoreIdentity(Stream disk, long diskBytes, int sectorSize, IdentityResult previous)
        {
            IdentityResult res = new IdentityResult();
            try
            {
                // Only a result that was Applied and kept the old bytes in Previous can be
                // restored. Style decides whether those bytes are a 16-byte GUID or a 4-byte
                // signature.
                if (previous == null || !previous.Applied || previous.Previous == null)
                {
                    res.Skipped = true;
                    res.Message = "Aucune identité précédente à restaurer.";
                    return res;
                }
                if (previous.Style == "GPT")
                {
                    byte[] hdr = ReadSectors(disk, 1, 1, sectorSize);
                    if (!HasGptSignature(hdr))
                    {
                        res.Failed = true;
                        res.Message = "En-tête GPT introuvable : identité non restaurée.";
                        return res;
                    }
                    return ApplyGptDiskGuid(disk, hdr, previous.Previous, diskBytes, sectorSize, res);
                }
                if (previous.Style == "MBR")
                {
                    byte[] mbr = ReadSectors(disk, 0, 1, sectorSize);
                    return ApplyMbrSignature(disk, mbr, previous.Previous, sectorSize, res);
                }
                res.Skipped = true;
                res.Message = "Style d'identité inconnu.";
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Restauration de l'identité du disque impossible : " + e.Message;
                return res;
            }
        }

        /// <summary>
        /// Ouvre le disque physique en écriture pour restaurer l'identité, puis
        /// demande au système de relire la table de partitions.
        /// </summary>
        public static IdentityResult RestoreIdentityOnDisk(DiskInfo disk, IdentityResult previous)
        {
            IdentityResult res = new IdentityResult();
            try
            {
                // The two using blocks dispose the stream and the handle before
                // RefreshPartitionTable runs. The refresh is requested even when RestoreIdentity
                // reports Failed or Skipped.
                using (DiskIo dio = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, true))
                using (DiskStream s = new DiskStream(dio, (long)disk.Size))
                    res = RestoreIdentity(s, (long)disk.Size, (int)disk.LogicalSectorSize, previous);
                NativeMethods.RefreshPartitionTable(disk.Number);
                return res;
            }
            catch (Exception e)
            {
                res.Failed = true;
                res.Message = "Restauration de l'identité du disque impossible : " + e.Message;
                return res;
            }
        }

        private static IdentityResult RegenerateGptDiskGuid(Stream disk, byte[] hdr, long diskBytes, int sectorSize, IdentityResult res)
        {
            // A random version-4 GUID becomes the new disk GUID, through the same write-and-verify
            // path used for restoring.
            return ApplyGptDiskGuid(disk, hdr, Guid.NewGuid().ToByteArray(), diskBytes, sectorSize, res);
        }

        /// <summary>
        /// Écrit un GUID de disque GPT (nouveau ou restauré) : mise à jour du
        /// disk GUID dans les en-têtes GPT principal ET de secours, CRC32 de
        /// chaque en-tête recalculé, relecture puis contrôle des deux en-têtes.
        /// </summary>
        private static IdentityResult ApplyGptDiskGuid(Stream disk, byte[] hdr, byte[] newGuid, long diskBytes, int sectorSize, IdentityResult res)
        {
            // Style is set first, and Previous receives a copy of the old 16-byte GUID before
            // anything is written.
            res.Style = "GPT";
            uint headerSize = BitConverter.ToUInt32(hdr, 12);
            if (headerSize < 92 || headerSize > sectorSize || !HeaderCrcOk(hdr, (int)headerSize))
            {
                res.Failed = true;
                res.Message = "En-tête GPT principal invalide : identité non modifiée.";
                return res;
            }
            long deviceLastLba = diskBytes / sectorSize - 1;
            long altLba = BitConverter.ToInt64(hdr, 32);
            byte[] oldGuid = new byte[16];
            Array.Copy(hdr, 56, oldGuid, 0, 16);
            res.Previous = oldGuid;

            // The backup header is validated with the primary's header size and updated first when
            // valid, then the primary is written. If the backup is missing or invalid, only the
            // primary changes and the message says so.
            bool backupUpdated = false;
            if (altLba > 1 && altLba <= deviceLastLba)
            {
                byte[] alt = ReadSectors(disk, altLba, 1, sectorSize);
                if (HasGptSignature(alt) && HeaderCrcOk(alt, (int)headerSize))
                {
                    Array.Copy(newGuid, 0, alt, 56, 16);
                    SetHeaderCrc(alt, (int)headerSize);
                    WriteSectors(disk, altLba, alt, sectorSize);
                    backupUpdated = true;
                }
            }
            byte[] primary = (byte[])hdr.Clone();
            Array.Copy(newGuid, 0, primary, 56, 16);
            SetHeaderCrc(primary, (int)headerSize);
            WriteSectors(disk, 1, primary, sectorSize);
            disk.Flush();

            // Verification re-reads both headers and checks the signature, the CRC and the 16 GUID
            // bytes.
            byte[] back = ReadSectors(disk, 1, 1, sectorSize);
            bool ok = HasGptSignature(back) && HeaderCrcOk(back, (int)headerSize) && GuidAt(back, 56, newGuid);
            if (ok && backupUpdated)
            {
                byte[] altBack = ReadSectors(disk, altLba, 1, sectorSize);
                ok = HasGptSignature(altBack) && HeaderCrcOk(altBack, (int)headerSize) && GuidAt(altBack, 56, newGuid);
            }
            if (!ok)
            {
                res.Failed = true;
                res.Message = "Le contrôle de la nouvelle identité GPT a échoué.";
                return res;
            }
            res.Applied = true;
            res.Message = backupUpdated
                ? "GUID de disque GPT écrit (en-têtes principal et de secours)."
                : "GUID de disque GPT écrit (en-tête principal ; en-tête de secours absent ou invalide, Windows le reconstruira).";
            return res;
        }

        private static IdentityResult RegenerateMbrSignature(Stream disk, byte[] mbr, int sectorSize, IdentityResult res)
        {
            // Signature aléatoire, non nulle et différente de l'actuelle
            byte[] sig = new byte[4];
            // Draws random 4-byte values until one is non-zero and differs from bytes 440..443 of
            // the current MBR.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                do { rng.GetBytes(sig); }
                while ((sig[0] | sig[1] | sig[2] | sig[3]) == 0
                    || (sig[0] == mbr[440] && sig[1] == mbr[441] && sig[2] == mbr[442] && sig[3] == mbr[443]));
            }
            return ApplyMbrSignature(disk, mbr, sig, sectorSize, res);
        }

        /// <summary>
        /// Écrit une signature de disque MBR (nouvelle ou restaurée, 4 octets
        /// à partir de l'octet 440 du secteur 0), relit et contrôle.
        /// </summary>
        private static IdentityResult ApplyMbrSignature(Stream disk, byte[] mbr, byte[] sig, int sectorSize, IdentityResult res)
        {
            res.Style = "MBR";
            if (mbr[510] != 0x55 || mbr[511] != 0xAA)
            {
                res.Failed = true;
                res.Message = "Secteur MBR invalide : identité non modifiée.";
                return res;
            }
            byte[] oldSig = new byte[4];
            Array.Copy(mbr, 440, oldSig, 0, 4);
            res.Previous = oldSig;
            // The change is made on a clone, so mbr still holds the old signature. After writing,
            // the first 512 bytes read back must equal the clone exactly, which also re-checks the
            // 55AA marker.
            byte[] updated = (byte[])mbr.Clone();
            Array.Copy(sig, 0, updated, 440, 4);
            WriteSectors(disk, 0, updated, sectorSize);
            disk.Flush();
            byte[] back = ReadSectors(disk, 0, 1, sectorSize);
            bool ok = back[510] == 0x55 && back[511] == 0xAA;
            for (int i = 0; i < 512 && ok; i++) if (back[i] != updated[i]) ok = false;
            if (!ok)
            {
                res.Failed = true;
                res.Message = "Le contrôle de la nouvelle signature MBR a échoué.";
                return res;
            }
            res.Applied = true;
            res.Message = "Signature de disque MBR écrite.";
            return res;
        }

        private static bool GuidAt(byte[] sector, int offset, byte[] guid)
        {
            // Byte-by-byte equality of the 16 bytes at offset with guid.
            for (int i = 0; i < 16; i++) if (sector[offset + i] != guid[i]) return false;
            return true;
        }
    }
}
