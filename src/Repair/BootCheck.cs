using System;
using System.Text;

namespace DiskCloner.Repair
{
    /// <summary>
    /// Contrôle d'un secteur (ou d'une région) de démarrage NTFS, FAT32 et exFAT :
    /// signature, géométrie, et cohérence avec la taille de la partition.
    /// </summary>
    public static class BootCheck
    {
        static bool ValidBps(int bps) { return bps == 512 || bps == 1024 || bps == 2048 || bps == 4096; }

        static bool PowerOfTwo(int v) { return v > 0 && (v & (v - 1)) == 0; }

        public static bool Ntfs(byte[] b, long partLen, out string reason)
        {
            reason = "";
            if (b == null || b.Length < 512) { reason = "secteur illisible"; return false; }
            if (Encoding.ASCII.GetString(b, 3, 8) != "NTFS    ") { reason = "signature NTFS absente"; return false; }
            if (b[510] != 0x55 || b[511] != 0xAA) { reason = "signature 55AA absente"; return false; }
            int bps = BitConverter.ToUInt16(b, 11);
            if (!ValidBps(bps)) { reason = "taille de secteur invalide"; return false; }
            int spc = b[13];
            long cluster = spc <= 0x80 ? (long)spc * bps : (spc >= 0xF4 ? (long)bps << (256 - spc) : 0);
            if (cluster <= 0 || (spc <= 0x80 && !PowerOfTwo(spc))) { reason = "taille de cluster invalide"; return false; }
            long total = BitConverter.ToInt64(b, 0x28);
            if (total <= 0 || total * bps > partLen) { reason = "le volume déborde de la partition"; return false; }
            long mft = BitConverter.ToInt64(b, 0x30), mft2 = BitConverter.ToInt64(b, 0x38);
            long clusters = total * bps / cluster;
            if (mft <= 0 || mft >= clusters || mft2 <= 0 || mft2 >= clusters) { reason = "emplacement de la MFT invalide"; return false; }
            return true;
        }

        public static bool Fat32(byte[] b, long partLen, out string reason)
        {
            reason = "";
            if (b == null || b.Length < 512) { reason = "secteur illisible"; return false; }
            if (b[510] != 0x55 || b[511] != 0xAA) { reason = "signature 55AA absente"; return false; }
            int bps = BitConverter.ToUInt16(b, 11);
            if (!ValidBps(bps)) { reason = "taille de secteur invalide"; return false; }
            if (!PowerOfTwo(b[13])) { reason = "taille de cluster invalide"; return false; }
            int reserved = BitConverter.ToUInt16(b, 14);
            if (reserved == 0 || (b[16] != 1 && b[16] != 2)) { reason = "zone réservée ou nombre de FAT invalide"; return false; }
            // FAT32 : pas de répertoire racine fixe ni de champs 16 bits
            if (BitConverter.ToUInt16(b, 17) != 0 || BitConverter.ToUInt16(b, 19) != 0 || BitConverter.ToUInt16(b, 22) != 0)
            { reason = "ce n'est pas un secteur FAT32"; return false; }
            long total = BitConverter.ToUInt32(b, 32);
            long fatSz = BitConverter.ToUInt32(b, 36);
            if (total == 0 || total * bps > partLen) { reason = "le volume déborde de la partition"; return false; }
            if (fatSz == 0 || reserved + b[16] * fatSz >= total) { reason = "taille de la FAT invalide"; return false; }
            return true;
        }

        /// <summary>Région de démarrage exFAT (12 secteurs) : secteur principal et somme de contrôle du secteur 11.</summary>
        public static bool ExFatRegion(byte[] r, int ss, long partLen, out string reason)
        {
            reason = "";
            if (r == null || r.Length < 12 * ss) { reason = "région illisible"; return false; }
            if (Encoding.ASCII.GetString(r, 3, 8) != "EXFAT   ") { reason = "signature exFAT absente"; return false; }
            if (r[510] != 0x55 || r[511] != 0xAA) { reason = "signature 55AA absente"; return false; }
            for (int i = 11; i < 64; i++) if (r[i] != 0) { reason = "zone BPB non nulle"; return false; }
            int shift = r[108];
            if (shift < 9 || shift > 12 || (1 << shift) != ss) { reason = "taille de secteur invalide"; return false; }
            long volLen = BitConverter.ToInt64(r, 72);
            if (volLen <= 0 || volLen * ss > partLen) { reason = "le volume déborde de la partition"; return false; }
            uint sum = 0;
            for (int i = 0; i < 11 * ss; i++)
            {
                if (i == 106 || i == 107 || i == 112) continue;
                sum = ((sum & 1) != 0 ? 0x80000000u : 0) + (sum >> 1) + r[i];
            }
            for (int o = 11 * ss; o < 12 * ss; o += 4)
                if (BitConverter.ToUInt32(r, o) != sum) { reason = "somme de contrôle fausse"; return false; }
            return true;
        }

        /// <summary>Secteur de la copie de secours FAT32, lu dans un secteur principal valide ; 6 sinon.</summary>
        public static int Fat32BackupSector(byte[] boot)
        {
            if (boot == null) return 6;
            int s = BitConverter.ToUInt16(boot, 50);
            return s > 0 && s < BitConverter.ToUInt16(boot, 14) ? s : 6;
        }
    }
}
