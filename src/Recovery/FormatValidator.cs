using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Verification de la structure interne d'un fichier retrouve, lu tel qu'il serait exporte.
    /// null : aucun verificateur pour ce format (ou fichier trop grand ou illisible pour etre juge) ;
    /// true : structure verifiee du debut a la fin, sur toute la taille du fichier ; false : structure
    /// incoherente (contenu ecrase ou fragmente). Les verificateurs sont ceux de la recherche par contenu.
    /// </summary>
    public static class FormatValidator
    {
        private const long MaxCheck = 0x4000000L;     // 64 Mio : au-dela, le fichier n'est pas juge

        public static bool? Check(IReadOnlySource src, FsCandidate c)
        {
            if (c.Size < 16 || c.Size > MaxCheck) return null;
            // le contenu, complete jusqu'au secteur suivant, devient un petit support a part
            var data = new byte[(c.Size + 511) / 512 * 512];
            var unknown = new List<ByteRange>();
            int pos = 0;
            RecoveryExporter.Copy(src, c, c.Size, delegate(byte[] b, int n) { Buffer.BlockCopy(b, 0, data, pos, n); pos += n; }, unknown, null);
            if (unknown.Count > 0 || !KnownFormat(data)) return null;
            using (var mem = new MemorySource(data))
                foreach (CarvedCandidate k in CarvingEngine.Scan(mem, 0, data.Length, null))
                {
                    if (k.Offset != 0) continue;
                    if (k.Entry.Content == ContentStatus.Hypothesis) return null;
                    return k.Entry.Content == ContentStatus.Complete && k.Length == c.Size;
                }
            return false;
        }

        // Debuts des formats que la recherche par contenu sait borner.
        private static bool KnownFormat(byte[] b)
        {
            return b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF                                          // JPEG
                || b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47                          // PNG
                || b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46                          // PDF
                || b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04                          // ZIP, docx...
                || b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38                          // GIF
                || b[0] == 0x42 && b[1] == 0x4D                                                          // BMP
                || b[4] == 0x66 && b[5] == 0x74 && b[6] == 0x79 && b[7] == 0x70                          // MP4, MOV (ftyp)
                || b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46                          // RIFF
                || b[0] == 0x1A && b[1] == 0x45 && b[2] == 0xDF && b[3] == 0xA3                          // MKV
                || b[0] == 0x49 && b[1] == 0x49 && (b[2] == 0x2A || b[2] == 0x52) || b[0] == 0x4D && b[1] == 0x4D && b[3] == 0x2A; // TIFF, RAW
        }
    }
}
