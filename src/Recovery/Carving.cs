using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Recovery by content when no filesystem remains to point at anything. The volume is read in order, and
    /// at each known signature candidates appear. Every candidate is then bounded by its own internal
    /// structure — no value is taken as sure before its structure has been checked against the rest of the
    /// file. A size header declared by the file is, during carving, a CLAIM, and a flipped bit can make it
    /// smaller than the file or negative. It is never an extent, and it is never believed.
    ///
    /// Worked examples this module carries:
    ///   — A JPEG is a chain of markers, each followed by its own length. The chain must run from SOI to a
    ///     real EOI with every segment landing on the next marker, or the candidate is not one.
    ///   — ZIP and every format built on it (docx, xlsx, odt) are three structures that must agree: the
    ///     signature runs of a local header, the central directory, and the end-of-central-directory record
    ///     whose offset ties them together. And every entry is then inflated, with its length and CRC-32 from
    ///     the directory checked — the same CRC the archive itself uses, never a stronger one.
    ///   — PNG checks the length and CRC-32 of every chunk, because PNG carries one; a document with a CRC
    ///     that does not check out is reported as such (damaged), not dropped and not passed off as intact.
    ///
    /// After a candidate the scan resumes past its end: an image inside a zip is saved as part of the
    /// archive that contains it, not also as an image.
    ///
    /// An area that could not be read is never crossed: a candidate whose bytes cannot be read is discarded,
    /// and a scan of a disk that stops answering is stopped and says so.
    /// </summary>
    public static class CarvingEngine
    {
        // Worst cases that no real file of its kind approaches; they bound the memory a candidate may cost.
        private const long MaxImage = 0x0C800000L;            // 200 MiB
        private const long MaxDoc = 0x20000000L;             // 512 MiB, the most a document or archive becomes
        private const long MaxVideo = 0x200000000L;           // 8 GiB, the most a single video becomes.

        // The cap on what the carver is willing to JUDGE. Above it a JPEG is taken on its structure, not
        // decoded. Nothing is cut off: every byte of the file is in the carved copy regardless. Judging a
        // file means holding it in memory whole.
        private const long MaxJpegVerify = 0x4000000L;        // 64 MiB.

        /// <summary>
        /// Scans [start, start + length), clipped to the source, and returns candidates in disk
        /// order. progress is called after every window, and a false return stops the scan.
        /// </summary>
        public static List<CarvedCandidate> Scan(IReadOnlySource src, long start, long length, Func<CarvingProgress, bool> progress)
        {
            var found = new List<CarvedCandidate>();
            // The step is never under 512 bytes, whatever the source reports.
            int sector = Math.Max(512, src.SectorSize);
            long end = Math.Min(src.Length, start + length);
            var cur = new Cursor(src);

            // Windows are 8 MiB. deadRun counts whole windows that could not be read, so 32 of
            // them mean 256 MiB read in vain.
            const int win = 8 << 20;
            var buf = new byte[win];
            var byKind = new Dictionary<string, int>();
            // Start is rounded down to a sector: with sector 512, start 1000 is scanned from 512.
            long aligned = start / sector * sector;
            var p = new CarvingProgress { Total = end - start, ByKind = byKind };
            int deadRun = 0;

            while (aligned < end)
            {
                int n = (int)Math.Min(win, end - aligned);
                ReadResult rr = src.Read(aligned, buf, 0, n);
                long unreadInWin = 0;
                foreach (var r in rr.UnknownRanges) unreadInWin += r.Length;
                p.UnreadBytes += unreadInWin;
                if (unreadInWin >= n)
                {
                    // Only a source of kind "disk" is abandoned. The rest of this window is still
                    // carved before the loop stops below.
                    if (++deadRun >= 32 && src.Identity.Kind == "disk")
                        p.Aborted = "Le support ne répond plus (débranché ou illisible) : " + deadRun +
                                    " blocs de 8 Mo consécutifs n’ont pas pu être lus. L’analyse est arrêtée.";
                }
                else deadRun = 0;
                // Where the next buffer begins. A candidate that runs past this buffer pushes it further
                // out, so the next buffer never rediscovers what is already found.
                long nextWin = aligned + n;

                int i = 0;
                while (i < n)
                {
                    long at = aligned + i;
                    string kind = Signature(buf, i, n);
                    // Only the first byte of the candidate is checked here. Unread bytes further
                    // in are caught by the cursor.
                    if (kind != null && !IsUnknown(rr, at))
                    {
                        CarvedCandidate c = Carve(cur, at, end, kind);
                        if (c != null)
                        {
                            // Counted by the kind after carving, so a Word archive takes the next
                            // Word number rather than the next ZIP number.
                            byKind[c.Kind] = byKind.TryGetValue(c.Kind, out int k) ? k + 1 : 1;
                            Name(c, byKind[c.Kind]);
                            found.Add(c);
                            p.LastName = c.Name; p.LastKind = c.Kind; p.LastSize = c.Size;
                            // Resume immediately after this candidate — never before it, because anything
                            // before it is already in `found`.
                            long next = (c.Offset + c.Length + sector - 1) / sector * sector;
                            // A candidate no longer than one sector needs no jump, because the
                            // normal step already moves past it.
                            if (next > at + sector) {
                                // The candidate reaches into or past the next buffer. That buffer
                                // then starts at `next`, which is already a multiple of the sector
                                // size, so alignment is kept.
                                if (next >= nextWin) { nextWin = next; break; }
                                // The sector is subtracted because the step at the end of the loop
                                // adds it back. A jump that lands inside this buffer then
                                // continues from exactly `next`.
                                i = (int)(next - aligned) - sector;                             // i is + sector next.
                            }
                        }
                    }
                    i += sector;
                }
                aligned = nextWin;
                p.Scanned = Math.Min(aligned, end) - start;
                p.Found = found.Count;
                // An aborted scan reports once, whatever the callback returns.
                if (p.Aborted != null)      { progress?.Invoke(p); break; }
                if (progress != null && !progress(p))
                    break;
            }
            return found;
        }

        // Whether this part of the device could not be read at all.
        private static bool IsUnknown(ReadResult rr, long at)
        {
            foreach (ByteRange u in rr.UnknownRanges)
                if (at >= u.Offset && at < u.End) return true;
            return false;
        }

        // What file this is, from its first bytes. Returns the kind to consider for carving, or null.
        // This gives the CANDIDATE kind only, and Carve verifies it.
        private static string Signature(byte[] b, int o, int n)
        {
            // Every test below reads at most the first 16 bytes, except the transport stream
            // tests, which check their own length.
            if (o + 16 > n) return null;
            // FF D8 is SOI, and the next FF with a byte of at least C0 is its first marker.
            if (b[o] == 0xFF && b[o + 1] == 0xD8 && b[o + 2] == 0xFF && b[o + 3] >= 0xC0) return "JPEG";
            if (b[o] == 0x89 && b[o + 1] == 0x50 && b[o + 2] == 0x4E && b[o + 3] == 0x47
                && b[o + 4] == 0x0D && b[o + 5] == 0x0A && b[o + 6] == 0x1A && b[o + 7] == 0x0A) return "PNG";
            if (b[o] == 0x25 && b[o + 1] == 0x50 && b[o + 2] == 0x44 && b[o + 3] == 0x46 && b[o + 4] == 0x2D) return "PDF";
            if (b[o] == 0x50 && b[o + 1] == 0x4B && b[o + 2] == 0x03 && b[o + 3] == 0x04) return "ZIP";
            if (b[o] == 0x47 && b[o + 1] == 0x49 && b[o + 2] == 0x46 && b[o + 3] == 0x38
                && (b[o + 4] == 0x37 || b[o + 4] == 0x39) && b[o + 5] == 0x61) return "GIF";
            // "BM" followed by the two reserved fields, which must be zero.
            if (b[o] == 0x42 && b[o + 1] == 0x4D && b[o + 6] == 0 && b[o + 7] == 0 && b[o + 8] == 0 && b[o + 9] == 0) return "BMP";
            // An ISO box of any size whose type at offset 4 is ftyp.
            if (b[o + 4] == 0x66 && b[o + 5] == 0x74 && b[o + 6] == 0x79 && b[o + 7] == 0x70) return "BMFF"; // ftyp
            if (b[o] == 0x52 && b[o + 1] == 0x49 && b[o + 2] == 0x46 && b[o + 3] == 0x46)                    // RIFF
                if (Is4(b, o + 8, "AVI ") || Is4(b, o + 8, "WAVE") || Is4(b, o + 8, "WEBP")) return "RIFF";
            if (b[o] == 0x1A && b[o + 1] == 0x45 && b[o + 2] == 0xDF && b[o + 3] == 0xA3) return "MKV";
            if ((b[o] == 0x49 && b[o + 1] == 0x49 && b[o + 2] == 0x2A && b[o + 3] == 0x00) ||   // II*
                (b[o] == 0x49 && b[o + 1] == 0x49 && b[o + 2] == 0x52 && b[o + 3] == 0x4F) ||   // IIRO — RAW.
                (b[o] == 0x4D && b[o + 1] == 0x4D && b[o + 2] == 0x00 && b[o + 3] == 0x2A)) return "TIFF";
            // A transport stream has a sync byte every 188 or 192 bytes, so position is part of its signature.
            if (o + 188 * 4 + 1 <= n && b[o] == 0x47 && b[o + 188] == 0x47 && b[o + 376] == 0x47 && b[o + 564] == 0x47 && b[o + 752] == 0x47) return "TS";
            // A 192-byte packet has a 4-byte prefix, so each sync byte sits at offset 4 within it.
            if (o + 192 * 4 + 5 <= n && b[o + 4] == 0x47 && b[o + 196] == 0x47 && b[o + 388] == 0x47 && b[o + 580] == 0x47 && b[o + 772] == 0x47) return "TS";
            return null;
        }

        // ------------------------------------------------------------------ the candidate carvers

        // Every carver either returns a candidate bounded by its own structure, or null. A read that fails
        // anywhere inside a candidate drops it.
        private static CarvedCandidate Carve(Cursor c, long at, long end, string kind)
        {
            try
            {
                switch (kind)
                {
                    case "JPEG": return Jpeg(c, at, end);
                    case "PNG": return Png(c, at, end);
                    case "PDF": return Pdf(c, at, end);
                    case "ZIP": return Zip(c, at, end);
                    case "GIF": return Gif(c, at, end);
                    case "BMP": return Bmp(c, at, end);
                    case "BMFF": return Bmff(c, at, end);
                    case "RIFF": return Riff(c, at, end);
                    case "MKV": return Mkv(c, at, end);
                    case "TIFF": return TiffRaw(c, at, end);
                    case "TS": return Ts(c, at, end);
                }
            }
            catch (UnreadableException) { }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Raised wherever a byte a carver needs cannot be read.
        /// </summary>
        private sealed class UnreadableException : Exception { }

        private static CarvedCandidate Make(long at, long len, string kind, string ext, ContentStatus st, string evidence)
        {
            var c = new CarvedCandidate { Offset = at, Length = len, Size = len, Kind = kind, Deleted = true,
                                          FileSystem = "contenu" };
            c.Name = ext;    // keeps the extension, so the user can still tell what it is
            c.Entry.Id = at;
            c.Entry.FsVariant = "carving";
            c.Entry.OriginalPath = null;
            c.Entry.Metadata = MetadataStatus.Generated;
            c.Entry.Content = st;
            c.Entry.Extents.Add(new ByteRange(at, len));
            c.Entry.Provenance = "Trouve par son contenu (" + kind + ") a l'octet " + at.ToString("N0") +
                                 " du support ; nom et dossier d'origine inconnus.";
            c.Entry.ValidationEvidence.Add(evidence);
            c.Entry.ValidationEvidence.Add("Nom genere — nom d'origine inconnu.");
            return c;
        }

        private static void Name(CarvedCandidate c, int k)
        {
            string prefix = KindPrefix(c.Kind);
            // Name holds only the extension at this point. The seventh JPEG becomes
            // "photo_000007.jpg".
            c.Name = prefix + "_" + k.ToString("000000") + c.Name;   // c.Name holds the extension
            c.ExportFolderHint = "Trouvés par contenu\\" + c.Kind;
        }

        // ---- JPEG: a chain of markers. Entropy-coded data carries FF 00, so a bare FF means a marker and
        // its length must land on the next one; that is what makes a false end unlikely.
        private static CarvedCandidate Jpeg(Cursor c, long at, long end)
        {
            long limit = Math.Min(end, at + MaxImage);
            bool hasSos = false, frame = false;
            long firstScanAt = at;     // end of the first scan header: where entropy-coded data begins

            long p = at + 2;
            while (p + 4 <= limit)
            {
                // A byte other than FF where a marker must be means the chain is broken.
                if (c.B(p) != 0xFF)
                    return JpegDamagedEnd(c, at, p, limit, hasSos && frame, firstScanAt);
                int marker = c.B(p + 1);
                // FF bytes before a marker are fill; the last FF of the run is taken as the
                // marker's own.
                while (marker == 0xFF && p + 2 < limit) { p++; marker = c.B(p + 1); }   // fill bytes

                if (marker == 0xD9)    // EOI
                {
                    // An EOI before any frame or scan is not an image, so there is no damaged-end
                    // fallback here.
                    if (!hasSos || !frame) return null;
                    return JpegResult(c, at, p + 2 - at, firstScanAt);
                }
                // RST0–RST7 and TEM stand alone with no length field.
                if (marker >= 0xD0 && marker <= 0xD7 || marker == 0x01) { p += 2; continue; }

                int seg = c.U16(p + 2);
                // The length counts its own two bytes, so a value under 2 cannot be a segment.
                if (seg < 2) return JpegDamagedEnd(c, at, p, limit, hasSos && frame, firstScanAt);
                // SOF markers are C0–CF except C4 (DHT), C8 and CC (DAC). An image needs one of
                // them before its EOI counts.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) frame = true;
                // With a segment length of 16 at p, the next marker is expected at p + 18.
                p += 2 + seg;

                if (marker == 0xDA)    // SOS: what follows is entropy-coded until the next real marker
                {
                    // firstScanAt is recorded only for the first SOS. Later scans of a progressive
                    // image do not move it.
                    if (!hasSos) firstScanAt = p;
                    hasSos = true;
                    // A progressive image has more than one scan. \xFF 00 is an escaped data byte and \xFF then
                    // an RST is still entropy data; anything else is the next marker.
                    for (; p + 1 < limit; p++)
                    {
                        if (c.B(p) == 0xFF)
                        {
                            int m = c.B(p + 1);
                            if (m != 0x00 && !(m >= 0xD0 && m <= 0xD7)) break;
                        }
                    }
                }
            }
            return JpegDamagedEnd(c, at, p, limit, hasSos && frame, firstScanAt);
        }

        // The marker chain broke. If another file begins on a sector boundary before the next EOI, this
        // one ends there; otherwise it ends at that EOI, and with no EOI at all there is no candidate.
        private static CarvedCandidate JpegDamagedEnd(Cursor c, long at, long from, long limit, bool imageStarted, long sosAt)
        {
            if (!imageStarted) return null;
            long eoi = c.Find(from, limit, Eoi);

            long stop = eoi < 0 ? limit : eoi;
            // The search starts at the first 512-byte boundary at or after the entropy data, so a
            // signature among the header segments before the first scan never cuts the file. With
            // sosAt 1300, the first boundary tested is 1536.
            for (long q = (Math.Max(at, sosAt) + 512 - 1) / 512 * 512;
                 q + 16 <= stop; q += 512)
            {
                // The first sector that starts another file ends this one, even before an EOI
                // further on.
                if (NewFileAt(c, q)) return JpegResult(c, at, q - at, sosAt);
            }

            // Neither an EOI nor a following file was found: the end cannot be placed, so there is
            // no candidate.
            if (eoi < 0) return null;
            return JpegResult(c, at, eoi + 2 - at, sosAt);
        }

        private static CarvedCandidate JpegResult(Cursor c, long at, long len, long sosAt)
        {
            // Bytes of another file that begin on a sector inside the compressed data are clearly not from
            // this one: the candidate ends where they begin.
            try
            {
                // Runs even after a clean EOI, because an EOI found by marker chaining may belong
                // to bytes of another file written over the middle of this one.
                for (long q = (Math.Max(at, sosAt) + 512 - 1) / 512 * 512;
                     q + 16 <= at + len; q += 512)
                {
                    if (NewFileAt(c, q)) { len = q - at; break; }
                }
            }
            catch (UnreadableException) { }   // a weaker cut only weakens the judgement below, it cannot be
                                              // a wrong one

            if (len > MaxJpegVerify)
            {
                return Make(at, len, "JPEG", ".jpg", ContentStatus.Hypothesis,
                    "Structure JPEG coherente du debut (SOI) a la fin (EOI). Image trop volumineuse pour la verification complete : contenu suppose d'un seul tenant.");
            }

            // Judged the way the file is handed over: in order from the start.
            var bytes = new byte[len];
            // Read byte by byte through the cursor. An unreadable byte yields a Hypothesis
            // candidate rather than no candidate.
            try { for (long i = 0; i < len; i++) bytes[i] = (byte)c.B(at + i); }
            catch (UnreadableException)
            {
                return Make(at, len, "JPEG", ".jpg", ContentStatus.Hypothesis,
                    "Structure JPEG coherente du debut (SOI) a la fin (EOI). Une zone du fichier n'a pas pu etre lue : contenu non prouve.");
            }

            string why;
            // Verified maps to Complete, Damaged to Partial, and any other verdict to Hypothesis.
            switch (JpegVerifier.Verify(bytes, out why))
            {
                case JpegVerdict.Verified:
                    return Make(at, len, "JPEG", ".jpg", ContentStatus.Complete,
                        "Structure JPEG coherente du debut (SOI) a la fin (EOI). Flux compresse decode en entier : " + why +
                        ". Les pixels eux-memes ne sont pas rejoues ; le fichier est coherent de bout en bout.");
                case JpegVerdict.Damaged:
                    // What the file says about itself does not add up. It is still reported, as what it is.
                    return Make(at, len, "JPEG", ".jpg", ContentStatus.Partial,
                        "Structure JPEG coherente du debut (SOI) a la fin (EOI). Mais le contenu est abime : " + why + ". L'image peut s'ouvrir en partie.");
                default:
                    return Make(at, len, "JPEG", ".jpg", ContentStatus.Hypothesis,
                        "Structure JPEG coherente du debut (SOI) a la fin (EOI). Verification complete impossible : " + why + ".");
            }
        }

        // ---- PNG: the CRC of each chunk is a real check, and a failure is reported rather than hidden.
        private static CarvedCandidate Png(Cursor c, long at, long end)
        {
            // The first chunk begins after the 8-byte signature.
            long p = at + 8;
            long limit = Math.Min(end, at + MaxImage);
            bool crcOk = true;
            bool first = true;
            // A chunk is its 4-byte length, 4-byte type, the data, then a 4-byte CRC: 12 + len
            // bytes.
            while (p + 12 <= limit)
            {
                long len = c.U32(p);
                // Also keeps p + 12 + len far from overflow.
                if (len > MaxImage) return null;
                string type = c.Ascii(p + 4, 4);
                for (int i = 0; i < 4; i++) { char ch = type[i]; if (!(ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z')) return null; }
                if (first && type != "IHDR") return null;
                first = false;
                if (p + 12 + len > limit) return null;
                // The CRC covers the type and the data, not the length.
                uint crc = c.Crc32(p + 4, 4 + len);
                // A bad CRC does not stop the walk. The file is still ended at IEND and reported
                // Partial.
                if (crc != (uint)c.U32(p + 8 + len)) crcOk = false;
                p += 12 + len;
                if (type == "IEND")
                    return Make(at, p - at, "PNG", ".png",
                        crcOk ? ContentStatus.Complete : ContentStatus.Partial,
                        crcOk
                            ? "Toutes les sommes de controle PNG sont exactes : contenu verifie."
                            : "Sommes de controle PNG incorrectes : contenu en partie ecrase ou fragmente.");
            }
            // With no IEND before the limit, there is no candidate.
            return null;
        }

        // ---- PDF: coherent from %PDF to the end of its cross-reference section.
        private static CarvedCandidate Pdf(Cursor c, long at, long end)
        {
            long limit = Math.Min(end, at + MaxDoc);
            long last = -1;
            long from = at + 5;
            while (from + 5 <= limit)
            {
                // An updated PDF has one %%EOF per revision. The loop keeps the last one that is
                // neither followed by another file's start nor separated from the next %%EOF by
                // more than 4 MiB.
                long e = c.Find(from, limit, Eof);
                if (e < 0) break;
                // The end is just past "%%EOF" and any CR/LF after it.
                last = e + 5;
                while (last < limit && (c.B(last) == 13 || c.B(last) == 10)) last++;

                // Another file begins on the next sector: this %%EOF is this file's own, and carving on
                // would only reach for the next file's.
                long q = (last + 511) / 512 * 512;
                if (q + 16 <= limit && NewFileAt(c, q)) break;
                from = e + 5;
                // No further %%EOF within 4 MiB: this one is taken as final.
                if (c.Find(from, Math.Min(limit, from + 0x400000), Eof) < 0) break;
            }
            if (last < 0) return null;

            // A second PDF header on a sector boundary inside the body means this file's end was lost: it
            // ends where the next one begins.
            try
            {
                // This is the first 512-byte boundary strictly after the start. With at = 1024 it
                // is 1536; with at = 1000 it is 1024.
                long body = (at + 512) / 512 * 512;
                for (long q = body; q + 5 <= last; q += 512)
                {
                    var hd = new byte[5];
                    for (int i = 0; i < 5; i++) hd[i] = (byte)c.B(q + i);
                    if (hd[0] == 0x25 && hd[1] == 0x50 && hd[2] == 0x44 && hd[3] == 0x46 && hd[4] == 0x2D)
                        return Make(at, q - at, "PDF", ".pdf", ContentStatus.Partial,
                            "La fin du fichier (%%EOF) est absente : le fichier s'arrete avant le PDF suivant (fin ecrasee ou fichier fragmente).");
                }
            }
            catch (UnreadableException) { }

            // A PDF carries no checksum, so a PDF is never more than Hypothesis.
            long len = last - at;
            bool xref = HasXref(c, at, last);
            return Make(at, len, "PDF", ".pdf",
                ContentStatus.Hypothesis,
                xref
                    ? "Structure PDF coherente : en-tete, table de references (startxref) et fin (%%EOF) ; contenu suppose d'un seul tenant."
                    : "En-tete et fin PDF trouves, table de references non verifiee ; contenu suppose d'un seul tenant.");
        }

        // Does the reference table `startxref` names point at a real one?
        private static bool HasXref(Cursor c, long at, long eofEnd)
        {
            // "startxref" is looked for only in the last 1024 bytes before the end.
            long s = c.FindBack(Math.Max(at, eofEnd - 1024), eofEnd, Encoding.ASCII.GetBytes("startxref"));
            if (s < 0) return false;
            long p = s + 9;
            while (p < eofEnd && (c.B(p) == 13 || c.B(p) == 10 || c.B(p) == 32)) p++;
            long off = 0; int digits = 0;
            // The offset is decimal, at most 12 digits, and counted from the file's own start.
            // "startxref 12345" is checked at at + 12345.
            while (p < eofEnd && c.B(p) >= 48 && c.B(p) <= 57 && digits < 12) { off = off * 10 + (c.B(p) - 48); p++; digits++; }
            if (digits == 0 || at + off >= eofEnd) return false;
            int t = c.B(at + off);
            // A digit there is the object number of a cross-reference stream ("N 0 obj").
            return t == 'x' || (t >= '0' && t <= '9');   // "xref" or a cross-reference stream object
        }

        // Does a candidate of some kind actually begin at `p`? Signature looks at sixteen bytes, so that is
        // all read.
        private static bool NewFileAt(Cursor c, long p)
        {
            var hd = new byte[16];
            for (int i = 0; i < 16; i++) hd[i] = (byte)c.B(p + i);
            // Signature needs 753 bytes or more to accept a transport stream, so a TS start is
            // never seen as a new file from these sixteen bytes. A byte that cannot be read
            // throws.
            return Signature(hd, 0, 16) != null;
        }

        // ---- ZIP, then the documents built on it. The end-of-central-directory record, the central
        // directory and every local header must agree on where each lies.
        //
        // Every entry's data is then checked once: a stored entry's CRC over its bytes, a deflated one
        // inflated, with its size and CRC-32 against what the directory declares. An archive whose every
        // entry is intact is "contenu verifie"; one whose CRC is wrong is reported as damaged, not dropped.
        // A method with no decoder here counts as not verified.
        private static CarvedCandidate Zip(Cursor c, long at, long end)
        {
            long limit = Math.Min(end, at + MaxDoc);
            // The search is bounded by where the document began: an archive with no terminating record
            // anywhere must not swallow the file after it.
            long e = c.Find(at + 30, limit, new byte[] { 0x50, 0x4B, 5, 6 });
            // The end record is 22 bytes before its comment.
            if (e < 0 || e + 22 > limit) return null;
            // The end record fields: total entries at 10, directory size at 12, directory offset
            // at 16 and comment length at 20, all little-endian.
            long count = c.U16LE(e + 10), csSize = c.U32LE(e + 12), csOff = c.U32LE(e + 16), comment = c.U16LE(e + 20);
            // Ties the three ZIP structures together: the directory must end exactly where the end
            // record begins. With the archive at 10000, csOff 5000 and csSize 300, the record has
            // to sit at 15300. A count of zero or above 100000 is refused.
            if (csOff + csSize != e - at || count == 0 || count > 100000) return null;

            long h = at + csOff;
            bool dirOk = true, dataOk = true;
            string hint = "ZIP";
            string ext = ".zip";
            var names = new List<string>();
            long budget = MaxDoc;   // total of compressed sizes — a zip bomb's tripwire
            long totalT = 0;

            // Each central record is 46 fixed bytes followed by its name, extra field and comment.
            for (long k = 0; k < count && h + 46 <= e; k++)
            {
                totalT++;
                if (c.U32LE(h) != 0x02014B50) { dirOk = false; break; }
                int nameLen = (int)c.U16LE(h + 28), extra = (int)c.U16LE(h + 30), cmt = (int)c.U16LE(h + 32);
                long lho = c.U32LE(h + 42);
                // The entry's local header must lie before the central directory and carry its own
                // PK 03 04 signature. Otherwise the directory and the data disagree, and the
                // archive is dropped.
                if (lho >= csOff || c.U32LE(at + lho) != 0x04034B50) { dirOk = false; break; }

                // At most 400 names of 200 characters each are kept. They serve only to name the
                // document kind.
                if (names.Count < 400) names.Add(c.Ascii(h + 46, Math.Min(nameLen, 200)));

                // The entry's directory record: the method at 10, the CRC at 16, the two sizes at 20/24.
                long hh = at + lho;
                int method = (int)c.U16LE(h + 10);
                uint wantCrc = (uint)c.U32LE(h + 16);
                long csz = c.U32LE(h + 20), usz = c.U32LE(h + 24);
                // The data follows a 30-byte local header plus the local name and extra lengths at
                // 26 and 28. These are read from the local header because they may differ from the
                // directory's.
                long dataAt = hh + 30 + c.U16LE(hh + 26) + c.U16LE(hh + 28);

                // Compressed sizes are summed across all entries. Once the total passes MaxDoc,
                // every remaining entry counts as unverified without being read.
                budget -= csz;
                if (budget < 0 || dataAt + csz > e || !EntryCrcOk(c, dataAt, csz, usz, method, wantCrc)) dataOk = false;

                h += 46 + nameLen + extra + cmt;
            }
            if (!dirOk) return null;
            // The loop also stops when the next 46-byte record would reach the end record. Fewer
            // records than the declared count means the directory is short.
            if (totalT != count) dataOk = false;   // a central directory that ends before it counts its entries
            long len = e + 22 + comment;
            // The comment length is a claim too. If it runs past the limit, it is shortened to
            // what is there and the archive is marked Partial.
            if (len > limit) { comment = limit - e - 22; dataOk = false; }   // a comment hanging past the data is a lie about length

            // A known document format is worth naming. The entries say what
            // they are: word/ = Word, xl/ = Excel, ppt/ = PowerPoint, and mimetype+content.xml = OpenDocument.
            foreach (string n in names)
            {
                // The first matching name wins, in directory order.
                if (n.StartsWith("word/")) { hint = "Word"; ext = ".docx"; break; }
                if (n.StartsWith("xl/")) { hint = "Excel"; ext = ".xlsx"; break; }
                if (n.StartsWith("ppt/")) { hint = "PowerPoint"; ext = ".pptx"; break; }
            }
            // Both names mark OpenDocument, which is always saved as .odt here.
            if (hint == "ZIP" && names.Contains("mimetype") && names.Contains("content.xml")) { hint = "OpenDocument"; ext = ".odt"; }

            return Make(at, e + 22 + comment - at, hint, ext,
                        dataOk ? ContentStatus.Complete : ContentStatus.Partial,
                        dataOk ? "Les " + count + " elements internes ont ete decompresses et leurs sommes de controle sont exactes : contenu verifie."
                               : "Structure coherente, mais au moins un element interne a une somme de controle fausse : contenu en partie ecrase ou fragmente.");
        }

        // The data of one entry against what the directory declares of it. Returns false on any
        // disagreement, and for a method with no decoder here.
        private static bool EntryCrcOk(Cursor c, long data, long comp, long real, int method, uint want)
        {
            switch (method)
            {
                case 0:   // stored — the bytes ARE the data, and the CRC is of exactly those bytes
                {
                    // Both sizes are capped at MaxDoc, so the int cast below cannot overflow.
                    if (real > MaxDoc || comp > MaxDoc) return false;
                    var buf = c.Bytes(data, (int)comp);
                    uint crc = Cursor.CrcUpdate(uint.MaxValue, buf, buf.Length);
                    // The CRC register starts at all ones and is inverted at the end, as in PNG
                    // and ZIP.
                    return buf.Length == real && (crc ^ uint.MaxValue) == want;
                }
                case 8:   // deflate — inflated, then the same size and CRC-32 checks
                {
                    if (real > MaxDoc || comp > MaxDoc) return false;
                    var bytes = c.Bytes(data, (int)comp);
                    uint crc = uint.MaxValue; long got = 0;
                    try
                    {
                        // DeflateStream decodes raw deflate with no zlib header, which is exactly
                        // what ZIP method 8 stores.
                        using (var dec = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress))
                        {
                            var arr = new byte[0x10000]; int n;
                            while ((n = dec.Read(arr, 0, arr.Length)) > 0)
                            { crc = Cursor.CrcUpdate(crc, arr, n); got += n; if (got > real) return false; }
                        }
                    }
                    catch (InvalidDataException) { return false; }
                    return got == real && (crc ^ uint.MaxValue) == want;
                }
                // Any method other than 0 or 8 leaves the archive Partial, never Complete.
                default: return false;
            }
        }

        // ---- GIF: header, then blocks until the trailer. Sub-blocks are skipped by their own lengths.
        private static CarvedCandidate Gif(Cursor c, long at, long end)
        {
            long limit = Math.Min(end, at + MaxImage);
            // The packed field of the logical screen descriptor. The 6-byte header plus the 7-byte
            // descriptor end at 13.
            int fl = c.B(at + 10);
            // A colour table has 3 × 2^(N+1) bytes. N = 7 gives 768.
            long p = at + 13 + ((fl & 0x80) != 0 ? 3L * (1 << ((fl & 7) + 1)) : 0);
            bool frame = false;
            while (p < limit)
            {
                int b = c.B(p);
                // The trailer counts only after at least one image.
                if (b == 0x3B) return frame ? Make(at, p + 1 - at, "GIF", ".gif", ContentStatus.Hypothesis,
                    "Structure GIF coherente jusqu'a la fin (trailer) ; contenu suppose d'un seul tenant.") : null;
                // An extension is 21 and a label, then sub-blocks.
                if (b == 0x21) { p += 2; p = SkipSub(c, p, limit); if (p < 0) return null; continue; }
                if (b == 0x2C)
                {
                    frame = true;
                    int d = c.B(p + 9);
                    // The image descriptor is 10 bytes with the packed field at 9, then an
                    // optional local table, then the one-byte LZW code size.
                    p += 10 + ((d & 0x80) != 0 ? 3L * (1 << ((d & 7) + 1)) : 0); p++;
                    p = SkipSub(c, p, limit); if (p < 0) return null;
                    continue;
                }
                return null;
            }
            return null;
        }

        private static long SkipSub(Cursor c, long p, long limit)
        {
            // Each sub-block is a size byte and that many bytes, and a size of 0 ends the run.
            // Returns -1 if the limit or the iteration cap comes first.
            for (int n = 0; n < 16777216 && p < limit; n++)
            {
                int s = c.B(p); p += 1 + s;
                if (s == 0) return p;
            }
            return -1;
        }

        // ---- BMP: the header declares the size, so coherence is checkable without reading the pixels.
        private static CarvedCandidate Bmp(Cursor c, long at, long end)
        {
            // The file size is at 2, the pixel offset at 10 and the DIB header size at 14.
            long size = c.U32LE(at + 2);
            long hdr = c.U32LE(at + 10);
            long dib = c.U32LE(at + 14);
            // 54 is the 14-byte file header plus a 40-byte DIB header. 26 is the file header plus
            // the 12-byte core header.
            if (size < 54 || size > MaxImage || at + size > end || hdr >= size || hdr < 26) return null;
            if (dib != 12 && dib != 40 && dib != 52 && dib != 56 && dib != 108 && dib != 124) return null;
            return Make(at, size, "BMP", ".bmp", ContentStatus.Hypothesis,
                "En-tete BMP coherent (taille, debut des pixels) ; contenu suppose d'un seul tenant.");
        }

        // ---- ISO file formats (HEIC, MP4, MOV, 3GP, M4A, AVIF, CR3): a suite of boxes.
        private static bool IsBox(string t)
        {
            // Only these types may follow ftyp. The first other type ends the file.
            switch (t)
            {
                case "ftyp": case "moov": case "mdat": case "free": case "skip": case "wide": case "uuid":
                case "meta": case "pdin": case "moof": case "mfra": case "styp": case "sidx": case "ssix":
                case "prft": case "emsg": case "junk": case "pnot": return true;
            }
            return false;
        }

        // Four ASCII bytes against the expected tag, for the boxes the carver looks inside.
        private static bool Is4(byte[] b, int o, string s)
        {
            return b[o] == (byte)s[0] && b[o + 1] == (byte)s[1] && b[o + 2] == (byte)s[2] && b[o + 3] == (byte)s[3];
        }

        // What Name() numbers a carved file under, by what it is. A kind not listed here is a document.
        private static string KindPrefix(string kind)
        {
            switch (kind)
            {
                case "JPEG": case "PNG": case "GIF": case "BMP": case "HEIC": case "AVIF":
                case "CR3": case "CR2": case "NEF": case "ARW": case "DNG": case "ORF": case "TIFF": case "WEBP":
                    return "photo";
                case "MP4": case "MOV": case "3GP": case "AVI": case "MKV": case "WEBM": case "TS": case "MTS":
                    return "video";
                case "M4A": case "WAV":
                    return "audio";
                case "ZIP": return "archive";
                default: return "document";
            }
        }

        // The brands name what the file is: the major brand first, then the compatible brands.
        private static void BmffKind(List<string> brands, out string kind, out string ext)
        {
            kind = "MP4"; ext = ".mp4";
            // brands[0] is the major brand. The rest are the compatible brands.
            string first = brands[0];
            switch (first)
            {
                case "qt  ":   kind = "MOV"; ext = ".mov"; break;
                case "M4A ":
                case "M4B ":   kind = "M4A"; ext = ".m4a"; break;
                case "heic": case "heix": case "hevc": case "hevx": case "mif1": case "msf1": case "heim": case "heis":
                               kind = "HEIC"; ext = ".heic"; break;
                case "avif": case "avis": kind = "AVIF"; ext = ".avif"; break;
                case "crx ":   kind = "CR3"; ext = ".cr3"; break;
                default:
                    if (first.StartsWith("3g", StringComparison.Ordinal)) { kind = "3GP"; ext = ".3gp"; break; }
                    // The major brand says what the file is compatible with, but the brand list says what
                    // it is.
                    foreach (string s in brands)
                    {
                        if (s == "heic" || s == "heix") { kind = "HEIC"; ext = ".heic"; break; }
                        if (s == "avif") { kind = "AVIF"; ext = ".avif"; break; }
                        if (s == "crx ") { kind = "CR3"; ext = ".cr3"; break; }
                        if (s == "qt  " && first == "qt  ") { kind = "MOV"; ext = ".mov"; break; }
                    }
                    break;
            }
        }

        private static long BE32(byte[] b, int o)
        {
            return ((long)b[o] << 24) | ((long)b[o + 1] << 16) | ((long)b[o + 2] << 8) | b[o + 3];
        }
        private static long BE64(byte[] b, int o)
        {
            return (BE32(b, o) << 32) | BE32(b, o + 4);
        }

        // What the moov box says: how long the film is, its tracks, and where its own tables say the data is.
        private sealed class MoovInfo
        {
            public double Seconds = -1;      // -1 = nothing to base a duration on
            public int Tracks, Video, Audio;
            public long ChunkCount;
            public long MinChunk = long.MaxValue, MaxChunk = -1;
        }

        private static void ParseMoov(byte[] b, int start, int end, int depth, MoovInfo mi)
        {
            int p = start;
            while (p + 8 <= end)
            {
                long size = BE32(b, p);
                string type = Encoding.ASCII.GetString(b, p + 4, 4);
                int h = 8;
                // A size of 1 means a 64-bit size follows, making the header 16 bytes.
                if (size == 1) { if (p + 16 > end) return; size = BE64(b, p + 8); h = 16; }
                // A bad or zero size ends parsing at this level, and everything already counted is
                // kept.
                if (size < h || p + size > end) return;
                int cs = p + h, ce = (int)(p + size);

                switch (type)
                {
                    case "trak":
                        mi.Tracks++;
                        // Nesting is followed at most 6 levels down.
                        if (depth < 6) ParseMoov(b, cs, ce, depth + 1, mi);
                        break;
                    case "mdia":
                    case "minf":
                    case "stbl":
                    case "edts":
                        if (depth < 6) ParseMoov(b, cs, ce, depth + 1, mi);
                        break;
                    case "mvhd":
                        if (ce - cs >= 20)
                        {
                            long scale, dur;
                            // Version 1 carries 64-bit times, version 0 32-bit ones.
                            if (b[cs] == 1 && ce - cs >= 32) { scale = BE32(b, cs + 20); dur = BE64(b, cs + 24); }
                            else                              { scale = BE32(b, cs + 12); dur = BE32(b, cs + 16); }
                            // Timescale 1000 with duration 90500 gives 90.5 s.
                            if (scale > 0 && dur >= 0 && dur < (1L << 61) - 1) mi.Seconds = (double)dur / scale;
                        }
                        break;
                    case "hdlr":
                        if (ce - cs >= 12)
                        {
                            // The handler type follows 4 bytes of version and flags and 4
                            // pre-defined bytes.
                            string t = Encoding.ASCII.GetString(b, cs + 8, 4);
                            if (t == "vide") mi.Video++; else if (t == "soun") mi.Audio++;
                        }
                        break;
                    case "stco":
                    case "co64":
                    {
                        if (ce - cs < 8) break;
                        long n = BE32(b, cs + 4);
                        int width = type == "stco" ? 4 : 8;
                        // The entries start at 8, after version, flags and count. Three stco
                        // entries need 20 bytes.
                        if (n > 0 && cs + 8 + n * width <= ce)
                        {
                            for (long i = 0; i < n; i++)
                            {
                                long off = width == 4 ? BE32(b, (int)(cs + 8 + i * 4)) : BE64(b, (int)(cs + 8 + i * 8));
                                if (off < mi.MinChunk) mi.MinChunk = off;
                                if (off > mi.MaxChunk) mi.MaxChunk = off;
                                mi.ChunkCount++;
                            }
                        }
                        break;
                    }
                }
                p = (int)(p + size);
            }
        }

        private static string Duree(double s)
        {
            if (s < 0) return "";
            int t = (int)Math.Round(s);
            // 3725 s becomes "1 h 02 min 05 s". A negative value, meaning unknown, yields "".
            if (t >= 3600) return (t / 3600) + " h " + (t % 3600 / 60).ToString("00") + " min " + (t % 60).ToString("00") + " s";
            if (t >= 60)   return (t / 60) + " min " + (t % 60).ToString("00") + " s";
            return t + " s";
        }

        private static CarvedCandidate Bmff(Cursor c, long at, long end)
        {
            long limit = Math.Min(end, at + MaxVideo);
            long p = at, whole = at;
            // The first box, ftyp, must be between 16 and 512 bytes.
            long firstSize = c.U32(at);
            if (firstSize < 16 || firstSize > 512) return null;
            var brands = new List<string> { c.Ascii(at + 8, 4) };
            // Compatible brands start at 16, after the 8-byte header, the major brand and the
            // minor version.
            for (long o = at + 16; o + 4 <= at + firstSize; o += 4) brands.Add(c.Ascii(o, 4));
            bool hasMovie = false, hasData = false, meta = false, moof = false, unknownTail = false;
            long moovAt = -1, moovLen = 0, moovPayAt = 8;    // where the moov box begins, and its payload
            long firstMdat = -1;
            for (int n = 0; n < 200000 && p + 8 <= limit; n++)
            {
                long size = c.U32(p);
                string type = c.Ascii(p + 4, 4);
                long hdr = 8;
                if (n == 0 && type != "ftyp") return null;
                if (!IsBox(type)) break;
                if (size == 1)
                {
                    if (p + 16 > limit) break;
                    size = (long)c.U64(p + 8); hdr = 16;
                }
                else if (size == 0)
                {
                    // A size of 0 means "to the end of the file" and is accepted only for mdat.
                    // That box is left out of the length, which stops before it, and the result is
                    // marked unknownTail.
                    if (type != "mdat") break;
                    unknownTail = true;   // a box "to the end of the file": its extent is not known
                    break;
                }
                // A box that is too small for its own header, or that runs past the limit, ends
                // the run without being counted.
                if (size < hdr || p + size > limit) break;
                if (type == "moov")
                {
                    // Only the first moov is kept.
                    if (!hasMovie) { hasMovie = true; moovAt = p; moovLen = size; moovPayAt = hdr; }
                }
                else if (type == "mdat")
                {
                    hasData = true;
                    if (firstMdat < 0) firstMdat = p;
                }
                else if (type == "meta") { meta = true; }
                else if (type == "moof") { moof = true; }

                p += size;
                whole = p;
                // Stop where the run of boxes ends: carving on into whatever follows would paste another
                // file's tail onto this one.
                bool more = false;
                // The next header must name a known box type. Anything else, or bytes that cannot
                // be read, ends the file at the last whole box.
                try { more = p + 8 <= limit && IsBox(c.Ascii(p + 4, 4)); }
                catch (UnreadableException) { }   // unreadable next header = end of this file
                if (!more) break;
            }
            long len = whole - at;
            // Fewer than 32 bytes of boxes is not a file.
            if (len < 32) return null;

            string kind, ext;
            BmffKind(brands, out kind, out ext);
            bool still = kind == "HEIC" || kind == "AVIF";
            ContentStatus status = ContentStatus.Hypothesis;
            string evidence;

            if (still)
            {
                if (!meta || !hasData) return null;
                evidence = "Suite de boites ISO coherente (ftyp, meta, mdat) ; image HEIF / AVIF ; contenu suppose d'un seul tenant.";
            }
            else if (hasMovie && (hasData || moof))
            {
                var mi = new MoovInfo();
                // A moov too large to hold is not parsed, and its content is not judged.
                if (moovLen <= 16 << 20)
                {
                    try
                    {
                        byte[] mv = c.Bytes(moovAt, (int)moovLen);
                        ParseMoov(mv, (int)moovPayAt, mv.Length, 0, mi);
                    }
                    catch (UnreadableException) { mi = new MoovInfo(); }
                }

                var bits = new List<string>();
                if (mi.Seconds > 0) bits.Add("durée " + Duree(mi.Seconds));
                if (mi.Tracks > 0) bits.Add(mi.Video + " piste(s) vidéo, " + mi.Audio + " piste(s) audio");

                // The tables say where the audio and the video are. A chunk at or past the end of what was
                // found means the file is cut short or fragmented.
                bool overrun = mi.ChunkCount > 0 && (mi.MaxChunk >= len || mi.MinChunk < 8);
                if (overrun)
                {
                    status = ContentStatus.Partial;
                    evidence = "Les blocs de données référencés par la table du film dépassent la fin du fichier trouvé (fichier tronqué, ou fragmenté sur le support) ; " +
                        string.Join(" ; ", bits.ToArray()) + ".";
                }
                else
                {
                    evidence = "Suite de boites ISO coherente (ftyp, moov, " + (hasData ? "mdat" : "moof") + ")" +
                        (bits.Count > 0 ? " ; " + string.Join(" ; ", bits.ToArray()) : "") +
                        (mi.ChunkCount > 0 ? " ; les " + mi.ChunkCount.ToString("N0") + " blocs de données référencés sont tous dans le fichier" : "") +
                        " ; contenu suppose d'un seul tenant.";
                }
                // An MP4 with sound tracks only is audio.
                if (kind == "MP4" && mi.Video == 0 && mi.Audio > 0 && mi.Tracks > 0) { kind = "M4A"; ext = ".m4a"; }
            }
            else if (hasData && !hasMovie)
            {
                status = ContentStatus.Partial;
                evidence = "Données (mdat) sans table du film (moov) : enregistrement interrompu ou fin de fichier perdue. Illisible tel quel ; réparable seulement par un outil spécialisé.";
            }
            else return null;

            if (unknownTail)
            {
                status = ContentStatus.Partial;
                evidence += " Dernière boîte de données d'étendue inconnue : fin du fichier non établie.";
            }
            return Make(at, len, kind, ext, status, evidence);
        }

        // ---- RIFF (AVI, WAV, WEBP): the size in the header is what says where the file ends.
        private static CarvedCandidate Riff(Cursor c, long at, long end)
        {
            string form = c.Ascii(at + 8, 4);
            long declared = c.U32LE(at + 4);
            // The RIFF size leaves out the 8-byte header and pads to an even length. Declared 1001
            // gives 1010.
            long size = declared + 8 + declared % 2;
            if (declared < 32 || size > MaxVideo || at + size > end) return null;
            if (form == "AVI ")
            {
                // An AVI's first chunk is a LIST at 12 whose type, hdrl, is at 20.
                if (c.Ascii(at + 12, 4) != "LIST" || c.Ascii(at + 20, 4) != "hdrl") return null;
                return Make(at, size, "AVI", ".avi", ContentStatus.Hypothesis,
                    "En-tete RIFF/AVI coherent (liste hdrl presente) ; taille annoncee par l'en-tete : " + size.ToString("N0") + " octets ; contenu suppose d'un seul tenant.");
            }
            if (form == "WAVE")
            {
                if (c.Ascii(at + 12, 4) != "fmt ") return null;
                return Make(at, size, "WAV", ".wav", ContentStatus.Hypothesis,
                    "En-tete RIFF/WAVE coherent (bloc fmt presente) ; taille annoncee : " + size.ToString("N0") + " octets ; contenu suppose d'un seul tenant.");
            }
            // Signature passes only AVI, WAVE and WEBP, so anything left is WebP.
            string codec = c.Ascii(at + 12, 4);   // VP8 / VP8L / VP8X: the WebP bitstream kind
            if (codec != "VP8 " && codec != "VP8L" && codec != "VP8X") return null;
            if (size > MaxImage) return null;
            return Make(at, size, "WEBP", ".webp", ContentStatus.Hypothesis,
                "En-tete RIFF/WebP coherent (" + codec.Trim() + ") ; taille annoncee : " + size.ToString("N0") + " octets ; contenu suppose d'un seul tenant.");
        }

        // ---- Matroska / WebM: an EBML header, whose DocType names the container exactly.
        // Field widths in EBML are a leading-zero count, then that many more bytes as the field's value.
        private static int VintLen(int first)
        {
            // The width is the position of the first set bit. A zero byte would mean a width over
            // 8 and yields 0.
            for (int w = 0; w < 8; w++) if ((first & (0x80 >> w)) != 0) return w + 1;
            return 0;
        }

        private static bool Vint(Cursor c, long p, out long value, out int len, out bool unknown)
        {
            value = 0; unknown = false;
            len = VintLen(c.B(p));
            if (len == 0) return false;
            // The marker bit and the bits before it are masked off. 0x81 is value 1 in one byte;
            // 40 02 is value 2 in two.
            long mask = 0xFF >> len;
            long v = c.B(p) & mask;
            // All value bits set means the size is unknown.
            bool allOnes = v == mask;
            for (int i = 1; i < len; i++)
            {
                int b = c.B(p + i);
                v = (v << 8) | b;
                if (b != 0xFF) allOnes = false;
            }
            value = v; unknown = allOnes;
            return true;
        }

        private static CarvedCandidate Mkv(Cursor c, long at, long end)
        {
            // The EBML header: 1A 45 DF A3, a size, then its elements; the Segment follows it.
            long headSize; int hl; bool headUnknown;
            // A header of unknown size, or one outside 4 to 512 bytes, is refused.
            if (!Vint(c, at + 4, out headSize, out hl, out headUnknown) || headUnknown || headSize < 4 || headSize > 512)
                return null;

            // The Segment, ID 18 53 80 67, must follow the header directly.
            long segAt = at + 4 + hl + headSize;
            if (c.B(segAt) != 0x18 || c.B(segAt + 1) != 0x53 || c.B(segAt + 2) != 0x80 || c.B(segAt + 3) != 0x67) return null;
            long segLen; int sl; bool su;
            // A Segment of unknown size has no end to cut at, so it is refused.
            if (!Vint(c, segAt + 4, out segLen, out sl, out su) || su) return null;
            long size = segAt + 4 + sl + segLen - at;
            if (size < 64 || size > MaxVideo || at + size > end) return null;

            // DocType is not parsed as an element. Up to 200 header bytes are searched as text.
            string doc = c.Ascii(at + 4 + hl, (int)Math.Min(headSize, 200));
            bool webm = doc.IndexOf("webm", StringComparison.Ordinal) >= 0;
            bool mkv = doc.IndexOf("matroska", StringComparison.Ordinal) >= 0;
            if (!webm && !mkv) return null;
            return Make(at, size, webm ? "WEBM" : "MKV", webm ? ".webm" : ".mkv", ContentStatus.Hypothesis,
                "En-tete Matroska coherent (type de document « " + (webm ? "webm" : "matroska") +
                " ») ; segment de taille annoncee : " + segLen.ToString("N0") + " octets ; contenu suppose d'un seul tenant.");
        }

        // ---- TS / MTS: 188 (or 192 with the arrival timestamp) packets, every one starting with 0x47.
        private static CarvedCandidate Ts(Cursor c, long at, long end)
        {
            int packet, sync;
            // The packet size is taken from the first two sync bytes.
            if (c.B(at) == 0x47 && c.B(at + 188) == 0x47) { packet = 188; sync = 0; }
            else if (c.B(at + 4) == 0x47 && c.B(at + 196) == 0x47) { packet = 192; sync = 4; }
            else return null;

            long limit = Math.Min(end, at + MaxVideo);
            long p = at; long n = 0;
            while (p + packet <= limit)
            {
                int b;
                // An unreadable packet ends the stream there.
                try { b = c.B(p + sync); }
                catch (UnreadableException) { break; }
                if (b != 0x47) break;
                p += packet; n++;
            }
            // 500 packets of 188 bytes is 94,000 bytes.
            if (n < 500) return null;   // a handful of packets is not a stream
            string kind = packet == 192 ? "MTS" : "TS";
            string ext = packet == 192 ? ".mts" : ".ts";
            return Make(at, n * packet, kind, ext, ContentStatus.Hypothesis,
                "Flux de transport MPEG : " + n.ToString("N0") + " paquets consécutifs de " + packet +
                " octets, chacun avec son octet de synchronisation ; fin au premier paquet invalide ; contenu suppose d'un seul tenant.");
        }

        // ---- TIFF: the header's pointers reach every table, so its end can be taken exactly.
        private static long T16(Cursor c, long p, bool le)
        {
            return le ? c.U16LE(p) : c.U16(p);
        }

        private static long T32(Cursor c, long p, bool le)
        {
            return le ? c.U32LE(p) : c.U32(p);
        }

        // Bytes per value of a TIFF field type; 0 for a type this does not know.
        private static int TypeSize(int t)
        {
            switch (t)
            {
                case 1: case 2: case 6: case 7: return 1;
                case 3: case 8: return 2;
                case 4: case 9: case 11: case 13: return 4;
                case 5: case 10: case 12: return 8;
                default: return 0;
            }
        }

        private static CarvedCandidate TiffRaw(Cursor c, long at, long end)
        {
            bool le;
            int b0 = c.B(at), b1 = c.B(at + 1);
            if (b0 == 0x49 && b1 == 0x49) le = true;
            else if (b0 == 0x4D && b1 == 0x4D) le = false;
            else return null;

            long magic = T16(c, at + 2, le);
            if (magic != 42 && magic != 0x4F52) return null;   // 42, or "RO" for Olympus RAW
            long firstIfd = T32(c, at + 4, le);
            // Every offset below is relative to the file's start and must fit under this limit.
            long limit = Math.Min(end - at, MaxImage);          // relative to the start of the file
            if (firstIfd < 8 || firstIfd + 6 > limit) return null;

            long furthest = 8;
            int dirs = 0;
            string make = "";
            bool dng = false;
            // A CR2 has "CR" and the byte 2 right after the 8-byte header.
            bool cr2 = le && c.B(at + 8) == 0x43 && c.B(at + 9) == 0x52 && c.B(at + 10) == 2;
            var pending = new Queue<long>();
            var seen = new HashSet<long>();
            pending.Enqueue(firstIfd);

            // Directories are walked breadth-first, at most 64 of them, and `seen` keeps a pointer
            // loop from repeating one.
            while (pending.Count > 0 && dirs < 64)
            {
                long ifd = pending.Dequeue();
                if (!seen.Add(ifd)) continue;
                if (ifd < 8 || ifd + 6 > limit) return null;
                int entries = (int)T16(c, at + ifd, le);
                if (entries < 1 || entries > 512) return null;
                // A directory is a 2-byte count, 12 bytes per entry and a 4-byte next pointer. 10
                // entries take 126 bytes.
                long ifdEnd = ifd + 2 + 12L * entries + 4;
                if (ifdEnd > limit) return null;
                if (ifdEnd > furthest) furthest = ifdEnd;
                dirs++;

                var offsets = new List<long>();
                var counts = new List<long>();
                long jpegAt = -1, jpegLen = -1;
                for (int x = 0; x < entries; x++)
                {
                    long entry = at + ifd + 2 + 12L * x;
                    int tag = (int)T16(c, entry, le);
                    int type = (int)T16(c, entry + 2, le);
                    long count = T32(c, entry + 4, le);
                    long valueAt = entry + 8;
                    int ts = TypeSize(type);
                    // An unknown type has no size, so the entry is skipped.
                    if (ts == 0) continue;

                    long bytes = ts * count;
                    if (count < 0 || count > 10000000 || bytes < 0) return null;
                    // Values of up to 4 bytes sit in the entry itself. Larger ones are reached by
                    // an offset.
                    long dataAt = bytes <= 4 ? valueAt : at + T32(c, valueAt, le);
                    if (bytes > 4)
                    {
                        long rel = dataAt - at;
                        if (rel < 8 || rel + bytes > limit) return null;
                        if (rel + bytes > furthest) furthest = rel + bytes;
                    }
                    // Reads item k as 16 or 32 bits according to the type, and otherwise as a
                    // single byte.
                    Func<long, long> value = k => ts == 2 ? T16(c, dataAt + 2 * k, le)
                                                : ts == 4 ? T32(c, dataAt + 4 * k, le)
                                                : c.B(dataAt + k);

                    switch (tag)
                    {
                        case 271:     // Make
                            if (type == 2) make = c.Ascii(dataAt, (int)Math.Min(count, 40));
                            break;
                        case 273:     // StripOffsets
                        case 324:     // TileOffsets
                            for (long k = 0; k < Math.Min(count, 200000); k++) offsets.Add(value(k));
                            break;
                        case 279:     // StripByteCounts
                        case 325:     // TileByteCounts
                            for (long k = 0; k < Math.Min(count, 200000); k++) counts.Add(value(k));
                            break;
                        case 513:     // JPEGInterchangeFormat
                            jpegAt = value(0);
                            break;
                        case 514:     // JPEGInterchangeFormatLength
                            jpegLen = value(0);
                            break;
                        case 330:     // SubIFDs
                            for (long k = 0; k < Math.Min(count, 16); k++) pending.Enqueue(value(k));
                            break;
                        case 34665:   // Exif IFD
                        case 34853:   // GPS IFD
                        case 40965:   // Interoperability IFD
                            pending.Enqueue(value(0));
                            break;
                        case 50706:   // DNGVersion
                            dng = true;
                            break;
                    }
                }

                int pairs = Math.Min(offsets.Count, counts.Count);
                // Offsets and counts are paired only as far as the shorter list goes.
                for (int k = 0; k < pairs; k++)
                {
                    long stop = offsets[k] + counts[k];
                    if (offsets[k] < 8 || counts[k] < 0 || stop > limit) return null;
                    if (stop > furthest) furthest = stop;
                }
                if (jpegAt >= 0 && jpegLen > 0)
                {
                    long stop = jpegAt + jpegLen;
                    if (jpegAt < 8 || stop > limit) return null;
                    if (stop > furthest) furthest = stop;
                }

                // The next pointer follows the last entry, and 0 ends the chain.
                long next = T32(c, at + ifd + 2 + 12L * entries, le);
                if (next != 0) pending.Enqueue(next);
            }

            long len = furthest;
            // Anything under 1024 bytes is not taken as a TIFF.
            if (len < 1024 || len > limit || at + len > end) return null;

            string maker = make.ToUpperInvariant();
            string kind = "TIFF", ext = ".tif";
            // DNG comes first, then CR2, then the maker name.
            if (dng) { kind = "DNG"; ext = ".dng"; }
            else if (cr2) { kind = "CR2"; ext = ".cr2"; }
            else if (magic == 0x4F52 || maker.Contains("OLYMPUS") || maker.Contains("OM DIGITAL")) { kind = "ORF"; ext = ".orf"; }
            else if (maker.Contains("NIKON")) { kind = "NEF"; ext = ".nef"; }
            else if (maker.Contains("SONY")) { kind = "ARW"; ext = ".arw"; }

            return Make(at, len, kind, ext, ContentStatus.Hypothesis,
                "Structure TIFF coherente (" + dirs + " repertoire(s), donnees jusqu'a l'octet " + len.ToString("N0") +
                ") ; taille calculee d'apres les decalages internes" +
                (make.Length > 0 ? " ; fabricant : " + make.Trim('\0', ' ') : "") +
                " ; contenu suppose d'un seul tenant.");
        }

        private static readonly byte[] Eoi = { 0xFF, 0xD9 };
        private static readonly byte[] Eof = Encoding.ASCII.GetBytes("%%EOF");

        private sealed class Cursor
        {
            /// <summary>
            /// Reads go through one cached, block-aligned 1 MiB window. Candidates walked forward
            /// byte by byte cost one device read per block.
            /// </summary>
            private const int Block = 1 << 20;
            private readonly IReadOnlySource _src;
            private readonly byte[] _buf = new byte[Block];
            private long _base = -1; private int _valid; private ReadResult _rr;

            public Cursor(IReadOnlySource src) { _src = src; }

            public int B(long p)
            {
                // A position outside the source counts as unreadable, so a claimed length that
                // runs off the device drops the candidate.
                if (p < 0 || p >= _src.Length) throw new UnreadableException();
                if (_base < 0 || p < _base || p >= _base + _valid)
                {
                    _base = p / Block * Block;
                    int n = (int)Math.Min(Block, _src.Length - _base);
                    _rr = _src.Read(_base, _buf, 0, n);
                    _valid = n;
                }
                // Every byte is checked against the ranges the source reported as unread. Whatever
                // the buffer holds there is never returned: the read throws, and Carve drops the
                // candidate.
                foreach (var r in _rr.UnknownRanges)
                    if (p >= r.Offset && p < r.End) throw new UnreadableException();
                return _buf[p - _base];
            }

            public int U16(long p) => (B(p) << 8) | B(p + 1);
            public long U32(long p) => ((long)B(p) << 24) | ((long)B(p + 1) << 16) | ((long)B(p + 2) << 8) | B(p + 3);
            public long U64(long p) => ((long)U32(p) << 32) | U32(p + 4);
            public int U16LE(long p) => B(p) | (B(p + 1) << 8);
            /// <summary>
            /// Cast through uint so that FF FF FF FF reads as 4294967295, not as -1.
            /// </summary>
            public long U32LE(long p) => (long)(uint)(B(p) | (B(p + 1) << 8) | (B(p + 2) << 16) | (B(p + 3) << 24));

            public string Ascii(long p, int n)
            {
                var sb = new StringBuilder(n);
                for (int i = 0; i < n; i++) sb.Append((char)B(p + i));
                return sb.ToString();
            }

            public long Find(long from, long to, byte[] needle)
            {
                // Returns the first match lying wholly before `to`, or -1. Every byte is read
                // through B, so an unreadable byte throws.
                for (long p = from; p + needle.Length <= to; p++)
                {
                    if (B(p) != needle[0]) continue;
                    bool ok = true;
                    for (int i = 1; i < needle.Length; i++) if (B(p + i) != needle[i]) { ok = false; break; }
                    if (ok) return p;
                }
                return -1;
            }

            public long FindBack(long from, long to, byte[] needle)
            {
                // Returns the last match lying wholly in [from, to), or -1.
                for (long p = to - needle.Length; p >= from; p--)
                {
                    bool ok = true;
                    for (int i = 0; i < needle.Length; i++) if (B(p + i) != needle[i]) { ok = false; break; }
                    if (ok) return p;
                }
                return -1;
            }

            // CRC-32 of a run, read in blocks so a 200 MB PNG is not held in memory.
            private static uint[] _crc;

            private static uint[] Table()
            {
                if (_crc != null) return _crc;
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint x = n;
                    // The reflected CRC-32 polynomial used by PNG and ZIP. The table is built
                    // once, on first use.
                    for (int k = 0; k < 8; k++) x = (x & 1) != 0 ? 0xEDB88320 ^ (x >> 1) : x >> 1;
                    t[n] = x;
                }
                return _crc = t;
            }

            /// <summary>
            /// This is the raw register. Callers seed it with 0xFFFFFFFF and invert the result.
            /// </summary>
            public static uint CrcUpdate(uint crc, byte[] b, int n)
            {
                var t = Table();
                for (long i = 0; i < n; i++) crc = t[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
                return crc;
            }

            public uint Crc32(long p, long n)
            {
                uint crc = 0xFFFFFFFF;
                long done = 0;
                while (done < n)
                {
                    int k = (int)Math.Min(Block, n - done);
                    // Each block is read whole, and any unread byte in it throws.
                    crc = CrcUpdate(crc, Bytes(p + done, k), k);
                    done += k;
                }
                return crc ^ 0xFFFFFFFF;
            }

            // A range read whole; any unreadable part makes it fail.
            public byte[] Bytes(long p, int n)
            {
                if (p < 0 || n < 0 || p + n > _src.Length) throw new UnreadableException();
                var b = new byte[n];
                // Only a read the source reports as Complete is accepted.
                if (!_src.Read(p, b, 0, n).Complete) throw new UnreadableException();
                return b;
            }
        }
    }
}
