/*
 * Checks whether a byte array holds a complete baseline 8-bit JPEG by walking its marker segments
 * and Huffman-decoding every scan to the end, without producing pixels. Verify drives everything:
 * it builds Huff tables from table segments, reads the frame's components and the restart
 * interval, then for each scan runs Block once per block of every MCU through a Bits reader. The
 * tables, components and restart interval stay in Verify's locals across scans, so a scan can only
 * use what earlier segments defined. Fail returns Damaged, Skip returns Inconclusive, and Verified
 * is returned only at the end marker after at least one scan.
 */
using System;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Verificateur autonome de fichiers JPEG : decode entierement le flux d'entropie d'un JPEG baseline 8 bits
    /// (tables de Huffman, coefficients de chaque bloc, reperes de redemarrage) jusqu'au marqueur de fin.
    /// Les JPEG progressifs, a codage arithmetique ou d'une autre precision sont declares non verifiables.
    /// </summary>
    public static class JpegVerifier
    {
        /// <summary>
        /// Canonical Huffman table indexed by code length 1..16, with index 0 unused: MinCode and
        /// MaxCode bound the codes of each length, MaxCode is -1 for a length with no codes, and
        /// ValPtr is the index in Vals of that length's first symbol.
        /// </summary>
        private sealed class Huff
        {
            public byte[] Vals;
            public readonly int[] MinCode = new int[17];
            public readonly int[] MaxCode = new int[17];
            public readonly int[] ValPtr = new int[17];
        }

        /// <summary>
        /// H and V are sampling factors checked to 1..4; Td and Ta are set by each scan header
        /// naming this component, so they carry over to later scans.
        /// </summary>
        private sealed class Comp
        {
            public int Id;
            public int H;
            public int V;
            public int Td;
            public int Ta;
        }

        /// <summary>
        /// Buf holds the current byte and Cnt the bits still unread in it; Pos is the next byte to
        /// load.
        /// </summary>
        private sealed class Bits
        {
            public byte[] D;
            public int Pos;
            public int Buf;
            public int Cnt;
            public bool HitMarker;  // lecture arretee sur un marqueur ou sur la fin des donnees

            // lecture des bits MSB en premier, avec suppression des octets de bourrage FF 00
            public int Bit()
            {
                // A byte 0xFF followed by 0x00 consumes both and yields 0xFF as data; any other
                // 0xFF stops the reader without moving Pos, so Pos stays on the marker.
                if (Cnt == 0)
                {
                    if (Pos >= D.Length) { HitMarker = true; return -1; }
                    int b = D[Pos];
                    if (b == 0xFF)
                    {
                        if (Pos + 1 >= D.Length) { HitMarker = true; return -1; }
                        if (D[Pos + 1] == 0x00) Pos += 2; else { HitMarker = true; return -1; }
                    }
                    else Pos += 1;
                    Buf = b; Cnt = 8;
                }
                Cnt--;
                return (Buf >> Cnt) & 1;
            }
            /// <summary>
            /// Returns the n bits as an unsigned value, 0 for n = 0, or -1 as soon as one bit is
            /// missing.
            /// </summary>
            public int Read(int n)
            {
                int v = 0;
                for (int i = 0; i < n; i++)
                {
                    int b = Bit();
                    if (b < 0) return -1;
                    v = (v << 1) | b;
                }
                return v;
            }
            /// <summary>
            /// Drops the unread bits of the current byte so the next read starts at byte Pos; used
            /// before restart markers and after the last MCU.
            /// </summary>
            public void Align() { Cnt = 0; }
        }

        // decode le symbole suivant : accumulation bit par bit jusqu'a un code valide de la table (16 bits au plus)
        private static int Decode(Bits br, Huff h)
        {
            // Example: one code of length 1 and two of length 2 give MinCode[2]=2, MaxCode[2]=3,
            // ValPtr[2]=1; bits 1,1 fail at length 1 (1 > 0) and match 3 at length 2, giving
            // Vals[1 + 3 - 2], the third symbol.
            int code = 0;
            for (int l = 1; l <= 16; l++)
            {
                int b = br.Bit();
                if (b < 0) return -1;
                code = (code << 1) | b;
                if (h.MaxCode[l] >= 0 && code <= h.MaxCode[l])
                    return h.Vals[h.ValPtr[l] + code - h.MinCode[l]];
            }
            // No code up to 16 bits matched; HitMarker stays false, so Interrupted reports invalid
            // data rather than truncation.
            return -1;
        }

        // decodage complet d'un bloc de coefficients : la composante DC puis les AC jusqu'a la fin du bloc
        private static bool Block(Bits br, Huff dc, Huff ac)
        {
            // The DC symbol is a magnitude category, at most 11 for 8-bit samples; its extra bits
            // are read and discarded.
            int t = Decode(br, dc);
            if (t < 0 || t > 11) return false;
            if (t > 0 && br.Read(t) < 0) return false;
            // k is the position in zigzag order of the next coefficient, starting after DC.
            int k = 1;
            while (k < 64)
            {
                int rs = Decode(br, ac);
                if (rs < 0) return false;
                // The high nibble counts zero coefficients to skip, the low nibble is the bit size
                // of the next nonzero value.
                int run = rs >> 4, size = rs & 15;
                if (size == 0)
                {
                    if (run != 15) break;   // EOB
                    // Run 15 with size 0 skips 16 zeros; reaching exactly 64 ends the loop, going
                    // past fails.
                    k += 16;
                    if (k > 64) return false;
                }
                else
                {
                    // Example: k=60 with run 3 lands on 63 and is accepted; run 4 would reach 64
                    // and fails.
                    k += run;
                    if (k > 63 || size > 10) return false;
                    if (br.Read(size) < 0) return false;
                    k++;
                }
            }
            // Only the bitstream structure is checked; coefficient values are never examined.
            return true;
        }

        /// <summary>
        /// Both assign detail and return the verdict, so each check reads as return Fail(..., out
        /// detail).
        /// </summary>
        private static JpegVerdict Fail(string why, out string detail) { detail = why; return JpegVerdict.Damaged; }
        private static JpegVerdict Skip(string why, out string detail) { detail = why; return JpegVerdict.Inconclusive; }

        // -------------------------------------------------------------------------------------------------------------------

        public static JpegVerdict Verify(byte[] d, out string detail)
        {
            detail = "";
            // Requires the start marker FF D8; pos then begins just after it.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return Fail("marqueur de debut absent", out detail);

            // Four slots per class for table ids 0..3; a later table with the same class and id
            // replaces the earlier one.
            var dc = new Huff[4]; var ac = new Huff[4];
            Comp[] comps = null;
            // restart is the interval in MCUs, 0 meaning none; images counts scans decoded to
            // their end, blocks counts blocks across all scans.
            int dX = 0, dY = 0, restart = 0, pos = 2, images = 0;
            long blocks = 0;

            while (true)
            {
                // un marqueur est attendu a cette position
                if (pos + 2 > d.Length || d[pos] != 0xFF) return Fail("marqueur attendu et absent a l'octet " + pos.ToString("N0"), out detail);
                // octets de remplissage FF avant le code du marqueur
                while (pos + 1 < d.Length && d[pos + 1] == 0xFF) pos++;
                // Checked again because skipping fill bytes may have reached the end.
                if (pos + 2 > d.Length) return Fail("fichier interrompu avant le marqueur de fin", out detail);
                int m = d[pos + 1];
                if (m == 0xD9)
                {
                    if (images == 0) return Fail("aucune image dans le fichier", out detail);
                    detail = blocks.ToString("N0") + " blocs de l'image decodes sans erreur, jusqu'au marqueur de fin";
                    return JpegVerdict.Verified;
                }
                // Markers without a length field are stepped over two bytes at a time.
                if (m == 0x00 || m == 0x01 || m == 0xD8 || (m >= 0xD0 && m <= 0xD7)) { pos += 2; continue; }
                if (pos + 4 > d.Length) return Fail("fichier interrompu dans un en-tete", out detail);
                // The big-endian length counts its own two bytes; example: pos=100, len=16 gives
                // ps=104 and seg=118, the byte after the segment.
                int len = (d[pos + 2] << 8) | d[pos + 3];
                if (len < 2 || pos + 2 + len > d.Length) return Fail("en-tete de longueur impossible a l'octet " + pos.ToString("N0"), out detail);
                int ps = pos + 4, seg = pos + 2 + len;

                if (m == 0xC4)   // DHT
                {
                    // One segment may hold several tables back to back, each 1 class/id byte, 16
                    // count bytes and nv symbols.
                    while (ps < seg)
                    {
                        if (ps + 17 > seg) return Fail("table de Huffman tronquee", out detail);
                        int cls = d[ps] >> 4, id = d[ps] & 15;
                        if (cls > 1 || id > 3) return Fail("table de Huffman invalide", out detail);
                        int nv = 0;
                        for (int l = 1; l <= 16; l++) nv += d[ps + l];
                        if (nv > 256 || ps + 17 + nv > seg) return Fail("table de Huffman incoherente", out detail);
                        var h = new Huff { Vals = new byte[nv] };
                        Array.Copy(d, ps + 17, h.Vals, 0, nv);
                        // Codes of one length are consecutive; the next length starts at the
                        // previous last code plus one, shifted left.
                        int code = 0, k = 0;
                        for (int l = 1; l <= 16; l++)
                        {
                            int n = d[ps + l];
                            h.ValPtr[l] = k; h.MinCode[l] = code; code += n; k += n;
                            h.MaxCode[l] = n > 0 ? code - 1 : -1;
                            // Counts that overflow the code space are rejected; example: three
                            // codes of length 1 reach code 3 > 2.
                            if (code > (1 << l)) return Fail("table de Huffman impossible", out detail);
                            code <<= 1;
                        }
                        if (cls == 0) dc[id] = h; else ac[id] = h;
                        ps += 17 + nv;
                    }
                }
                else if (m == 0xDD)   // DRI
                {
                    // Length 4 is the two length bytes plus the two-byte interval.
                    if (len != 4) return Fail("intervalle de redemarrage invalide", out detail);
                    restart = (d[ps] << 8) | d[ps + 1];
                }
                else if (m == 0xC0 || m == 0xC1)   // frame baseline/sequentiel 8 bits
                {
                    if (comps != null) return Fail("deux descriptions d'image", out detail);
                    if (len < 8) return Fail("composantes de l'image invalides", out detail);
                    // Frame layout: precision, height, width, component count, then 3 bytes per
                    // component.
                    if (d[ps] != 8) return Skip("JPEG de precision " + d[ps] + " bits : verification de bout en bout non prise en charge", out detail);
                    dY = (d[ps + 1] << 8) | d[ps + 2];
                    dX = (d[ps + 3] << 8) | d[ps + 4];
                    int nc = d[ps + 5];
                    if (dX == 0) return Fail("largeur de l'image nulle", out detail);
                    // A zero height is defined later in the stream, which this decoder does not
                    // follow.
                    if (dY == 0) return Skip("hauteur definie apres coup (DNL) : verification de bout en bout non prise en charge", out detail);
                    // 8 + 3 * nc is the length field, precision, 4 dimension bytes and count, plus
                    // each component.
                    if (nc < 1 || nc > 4 || len != 8 + 3 * nc) return Fail("composantes de l'image invalides", out detail);
                    comps = new Comp[nc];
                    for (int i = 0; i < nc; i++)
                    {
                        // Each component is id, sampling byte (H high nibble, V low) and a
                        // quantization table id that is not read.
                        int h = d[ps + 7 + 3 * i];
                        comps[i] = new Comp { Id = d[ps + 6 + 3 * i], H = h >> 4, V = h & 15 };
                        if (comps[i].H < 1 || comps[i].H > 4 || comps[i].V < 1 || comps[i].V > 4)
                            return Fail("echantillonnage de l'image invalide", out detail);
                    }
                }
                else if (m >= 0xC2 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    return Skip("JPEG progressif ou a codage arithmetique : la structure est coherente, mais le contenu ne peut pas etre verifie de bout en bout", out detail);
                else if (m == 0xDA)   // balayage : debut du flux d'entropie
                {
                    if (comps == null) return Fail("donnees d'image avant la description de l'image", out detail);
                    if (len < 3) return Fail("en-tete de balayage invalide", out detail);
                    int ns = d[ps];
                    // 6 + 2 * ns covers the length field, count, 2 bytes per component and the 3
                    // spectral bytes.
                    if (ns < 1 || ns > comps.Length || len != 6 + 2 * ns) return Fail("en-tete de balayage invalide", out detail);
                    var scan = new Comp[ns];
                    for (int i = 0; i < ns; i++)
                    {
                        Comp c = null;
                        // Ids are matched against the frame; with duplicate ids the last match
                        // wins.
                        foreach (var k in comps) if (k.Id == d[ps + 1 + 2 * i]) c = k;
                        if (c == null) return Fail("composante de balayage inconnue", out detail);
                        c.Td = d[ps + 2 + 2 * i] >> 4; c.Ta = d[ps + 2 + 2 * i] & 15;
                        if (c.Td > 3 || c.Ta > 3) return Fail("table de Huffman hors limites", out detail);
                        if (dc[c.Td] == null || ac[c.Ta] == null) return Fail("table de Huffman absente", out detail);
                        scan[i] = c;
                    }
                    // A sequential scan must cover coefficients 0 to 63 with no successive
                    // approximation.
                    if (d[ps + 1 + 2 * ns] != 0 || d[ps + 2 + 2 * ns] != 63 || d[ps + 3 + 2 * ns] != 0)
                        return Skip("balayage partiel (progressif) : verification de bout en bout non prise en charge", out detail);

                    // nombre de MCU du balayage, selon l'echantillonnage des composantes
                    int maxH = 1, maxV = 1;
                    // maxH and maxV come from every frame component, not only those in this scan.
                    foreach (var c in comps) { if (c.H > maxH) maxH = c.H; if (c.V > maxV) maxV = c.V; }
                    long mcus;
                    int blocksPerMcu;
                    if (ns == 1)
                    {
                        // balayage non entrelace : une seule composante, un bloc par MCU
                        long wx = ((long)dX * scan[0].H + maxH - 1) / maxH, hy = ((long)dY * scan[0].V + maxV - 1) / maxV;
                        mcus = ((wx + 7) / 8) * ((hy + 7) / 8);
                        blocksPerMcu = 1;
                    }
                    else
                    {
                        // Each interleaved MCU covers 8*maxH by 8*maxV pixels; example: 100x75
                        // with maxH=maxV=2 gives 7 by 5, 35 MCUs.
                        mcus = ((dX + 8L * maxH - 1) / (8L * maxH)) * ((dY + 8L * maxV - 1) / (8L * maxV));
                        blocksPerMcu = 0; foreach (var c in scan) blocksPerMcu += c.H * c.V;
                    }

                    var br = new Bits { D = d, Pos = seg }; int expectRst = 0;
                    for (long mcu = 0; mcu < mcus; mcu++)
                    {
                        // Example: restart=4 expects RST0 before MCU 4, RST1 before 8, cycling
                        // after RST7; HitMarker is cleared because the reader had stopped on this
                        // marker.
                        if (restart > 0 && mcu > 0 && mcu % restart == 0)
                        {
                            // repere de redemarrage attendu, dans l'ordre RST0..RST7
                            br.Align();
                            if (br.Pos + 1 >= d.Length || d[br.Pos] != 0xFF || d[br.Pos + 1] != (0xD0 + expectRst))
                                return Fail("repere de redemarrage absent ou incorrect apres " + mcu.ToString("N0") + " blocs d'image (octet " + br.Pos.ToString("N0") + ")", out detail);
                            br.Pos += 2; expectRst = (expectRst + 1) & 7; br.HitMarker = false;
                        }
                        if (ns == 1)
                        {
                            if (!Block(br, dc[scan[0].Td], ac[scan[0].Ta])) return Fail(Interrupted(br, d, blocks), out detail);
                            blocks++;
                        }
                        else
                            foreach (var c in scan)
                                for (int b = 0; b < c.H * c.V; b++)
                                {
                                    // Interleaved MCUs take H*V blocks from each scan component in
                                    // scan order.
                                    if (!Block(br, dc[c.Td], ac[c.Ta])) return Fail(Interrupted(br, d, blocks), out detail);
                                    blocks++;
                                }
                    }
                    // le flux d'entropie doit etre suivi directement d'un marqueur
                    br.Align(); images++;
                    // The aligned position must be a real marker, not a stuffed FF 00.
                    if (br.Pos + 1 >= d.Length || d[br.Pos] != 0xFF || d[br.Pos + 1] == 0x00)
                    {
                        // octets en trop jusqu'au prochain marqueur (FF 00 et FF FF n'en sont pas)
                        int gap = 0, q = br.Pos;
                        // Counts bytes until a 0xFF followed by anything but 00 or FF; more than 8
                        // is Damaged, fewer is Inconclusive.
                        while (q + 1 < d.Length && (d[q] != 0xFF || d[q + 1] == 0x00 || d[q + 1] == 0xFF)) { q++; gap++; }
                        if (gap > 8) return Fail(gap.ToString("N0") + " octets de donnees en trop apres la fin de l'image (octet " + br.Pos.ToString("N0") + ") : contenu decale, ecrase ou d'un autre fichier", out detail);
                        return Skip(gap + " octet(s) supplementaire(s) apres la fin des donnees de l'image : contenu non prouve", out detail);
                    }
                    // Resumes the marker loop at the marker that ended the scan.
                    pos = br.Pos;
                    continue;
                }
                // Any segment not handled above is skipped whole by its length.
                pos = seg;
            }
        }

        /// <summary>
        /// HitMarker set means the reader ran into a marker or the end of data, read as truncation;
        /// otherwise the bits broke a code or range rule, read as overwritten content.
        /// </summary>
        private static string Interrupted(Bits br, byte[] d, long blocks)
        {
            if (!br.HitMarker)
                return "donnees compressees invalides apres " + blocks.ToString("N0") + " blocs (octet " + br.Pos.ToString("N0") + ") : contenu ecrase ou d'un autre fichier";
            return "les donnees de l'image s'arretent brutalement apres " + blocks.ToString("N0") + " blocs (octet " + br.Pos.ToString("N0") + ") : fichier tronque, fragmente ou ecrase";
        }
    }
}
