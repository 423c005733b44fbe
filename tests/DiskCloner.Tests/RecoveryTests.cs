using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DiskCloner.Recovery;
using Xunit;

namespace DiskCloner.Tests
{
    public class RecoveryTests
    {
        // ---- fichiers et volumes faits a la main

        private static uint Crc(byte[] b, int o, int n)
        {
            uint c = 0xFFFFFFFF;
            for (int i = o; i < o + n; i++) { c ^= b[i]; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); }
            return ~c;
        }

        private static void Chunk(List<byte> png, string type, byte[] data)
        {
            var c = new byte[data.Length + 12];
            c[0] = (byte)(data.Length >> 24); c[1] = (byte)(data.Length >> 16); c[2] = (byte)(data.Length >> 8); c[3] = (byte)data.Length;
            Encoding.ASCII.GetBytes(type).CopyTo(c, 4);
            data.CopyTo(c, 8);
            uint crc = Crc(c, 4, data.Length + 4);
            c[c.Length - 4] = (byte)(crc >> 24); c[c.Length - 3] = (byte)(crc >> 16); c[c.Length - 2] = (byte)(crc >> 8); c[c.Length - 1] = (byte)crc;
            png.AddRange(c);
        }

        // PNG 1x1 gris, avec un commentaire de textLength octets pour lui donner de la taille.
        internal static byte[] Png(int textLength)
        {
            var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0 });
            if (textLength > 0) Chunk(png, "tEXt", Enumerable.Range(0, textLength).Select(i => (byte)('a' + i % 26)).ToArray());
            Chunk(png, "IDAT", new byte[] { 0x78, 0x01, 0x01, 0x02, 0x00, 0xFD, 0xFF, 0x00, 0x00, 0x00, 0x02, 0x00, 0x01 });
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // JPEG baseline 8x8 gris : un seul bloc, DC nul puis fin de bloc.
        private static byte[] Jpeg()
        {
            var j = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00 };
            j.AddRange(Enumerable.Repeat((byte)1, 64));
            j.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00 });
            foreach (byte cls in new byte[] { 0x00, 0x10 })
            {
                j.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, cls, 1 });
                j.AddRange(new byte[16]);
            }
            j.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x3F, 0xFF, 0xD9 });
            return j.ToArray();
        }

        private static void Put(byte[] img, long at, params int[] words)
        {
            // (offset, taille, valeur) en petit-boutiste
            for (int i = 0; i < words.Length; i += 3)
                for (int k = 0; k < words[i + 1]; k++) img[at + words[i] + k] = (byte)(words[i + 2] >> (8 * k));
        }

        // FAT32 de 2048 secteurs de 512 octets, un secteur par cluster, racine au cluster 2 ; secteur de secours 6.
        internal static byte[] Fat32(byte[] disk, long at)
        {
            Put(disk, at, 0, 1, 0xEB, 1, 1, 0x58, 2, 1, 0x90, 11, 2, 512, 13, 1, 1, 14, 2, 32, 16, 1, 1, 21, 1, 0xF8,
                32, 4, 2048, 36, 4, 16, 44, 4, 2, 50, 2, 6, 510, 1, 0x55, 511, 1, 0xAA);
            Encoding.ASCII.GetBytes("FAT32   ").CopyTo(disk, at + 82);
            Encoding.ASCII.GetBytes("TEST       ").CopyTo(disk, at + 71);
            Array.Copy(disk, at, disk, at + 6 * 512, 512);
            Put(disk, at + 32 * 512, 0, 4, 0x0FFFFFF8, 4, 4, 0x0FFFFFFF, 8, 4, 0x0FFFFFFF);
            return disk;
        }

        private static long FatCluster(long at, int cluster) { return at + (48 + cluster - 2) * 512L; }

        private static void FatEntry(byte[] disk, long dir, string name83, byte first, int cluster, int size)
        {
            Encoding.ASCII.GetBytes(name83).CopyTo(disk, dir);
            disk[dir] = first;
            Put(disk, dir, 11, 1, 0x20, 24, 2, (2020 - 1980) << 9 | 3 << 5 | 14, 20, 2, cluster >> 16, 26, 2, cluster & 0xFFFF, 28, 4, size);
        }

        // Nom long d'une seule entree (13 caracteres au plus), supprime avec son entree courte.
        private static void DeletedLfn(byte[] disk, long dir, string name, string name83)
        {
            int sum = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(name83)) sum = (((sum & 1) << 7) | (sum >> 1)) + b & 0xFF;
            Put(disk, dir, 0, 1, 0xE5, 11, 1, 0x0F, 13, 1, sum);
            int[] at = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
            for (int i = 0; i < 13; i++) Put(disk, dir, at[i], 2, i < name.Length ? name[i] : i == name.Length ? 0 : 0xFFFF);
        }

        private static byte[] Content(IReadOnlySource src, FsCandidate c)
        {
            bool incomplete;
            byte[] b = RecoveryExporter.ReadForPreview(src, c, int.MaxValue, out incomplete, null, null);
            Assert.False(incomplete);
            return b;
        }

        private static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "dc-rec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static void Tool(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, exe + " " + args + " : " + err);
        }

        // ---- recherche par contenu

        [Fact]
        public void JpegAndPngPlantedInABlankImageAreCarvedWhole()
        {
            byte[] jpg = Jpeg(), png = Png(300), img = new byte[1 << 20];
            jpg.CopyTo(img, 65536);
            png.CopyTo(img, 204800);
            var src = new MemorySource(img);
            List<CarvedCandidate> found = CarvingEngine.Scan(src, 0, img.Length, null);
            Assert.Equal(new[] { "JPEG", "PNG" }, found.Select(c => c.Kind).ToArray());
            Assert.Equal(new long[] { 65536, 204800 }, found.Select(c => c.Offset).ToArray());
            Assert.All(found, c => Assert.Equal(ContentStatus.Complete, c.Entry.Content));
            Assert.Equal(jpg, Content(src, found[0]));
            Assert.Equal(png, Content(src, found[1]));
            Assert.EndsWith(".png", found[1].Name);
        }

        // ---- FAT32 : fichier supprime, puis export

        [Fact]
        public void Fat32DeletedFileIsListedAndExportedByteEqual()
        {
            byte[] png = Png(1200), disk = Fat32(new byte[1 << 20], 0);
            long root = FatCluster(0, 2);
            DeletedLfn(disk, root, "vacances.png", "VACANC~1PNG");
            FatEntry(disk, root + 32, "VACANC~1PNG", 0xE5, 3, png.Length);        // supprime : chaine effacee, clusters libres
            FatEntry(disk, root + 64, "OLD     PNG", 0xE5, 2, 500);               // supprime, cluster repris depuis
            png.CopyTo(disk, FatCluster(0, 3));
            var src = new MemorySource(disk);
            string why;
            FatVolume v = FatVolume.Open(src, 0, out why);
            Assert.Equal(32, v.FatBits);
            List<FatCandidate> list = FatRecovery.Analyze(v, false, null);
            Assert.Equal(new[] { "vacances.png", "_LD.PNG" }, list.Select(c => c.Name).ToArray());
            FatCandidate photo = list[0];
            Assert.True(photo.Deleted);
            Assert.Equal(MetadataStatus.Proven, photo.Entry.Metadata);            // nom long retrouve malgre la premiere lettre perdue
            Assert.Equal(ContentStatus.Complete, photo.Entry.Content);            // structure PNG verifiee sur 3 clusters
            Assert.Equal(ContentStatus.Partial, list[1].Entry.Content);

            string dir = TempDir();
            try
            {
                var dest = new VerifiedDestination(dir, -1);
                RecoveryExporter.ExportResult r = RecoveryExporter.Export(src, new List<FsCandidate>(list), dest, "Fichiers", null);
                Assert.Equal(2, r.Exported);
                Assert.Equal(1, r.Partial);
                Assert.Empty(r.Errors);
                Assert.Equal(png, File.ReadAllBytes(dest.Resolve(Path.Combine("Fichiers", photo.Entry.SafeExportPath))));
                Assert.Contains("vacances.png", File.ReadAllText(r.ReportPath));
                // un second export dans le meme dossier n'ecrase rien
                RecoveryExporter.Export(src, new List<FsCandidate> { photo }, dest, "Fichiers", null);
                Assert.Equal("vacances (2).png", photo.Entry.SafeExportPath);
                // arret demande : rien d'inacheve ne reste
                r = RecoveryExporter.Export(src, new List<FsCandidate> { photo }, dest, "Arret", p => p.BytesDone == 0);
                Assert.True(r.Cancelled);
                Assert.Equal(0, r.Exported);
                Assert.False(File.Exists(dest.Resolve(Path.Combine("Arret", "vacances.png"))));
            }
            finally { Directory.Delete(dir, true); }
        }

        // ---- exFAT, ext4, NTFS : un fichier connu rendu a l'identique

        private static ushort ExFatSum(byte[] g)
        {
            uint sum = 0;
            for (int i = 0; i < g.Length; i++)
                if (i != 2 && i != 3) sum = (((sum << 15) | (sum >> 1)) + g[i]) & 0xFFFF;
            return (ushort)sum;
        }

        [Fact]
        public void ExFatGivesBackAKnownFile()
        {
            byte[] data = Png(700), img = new byte[64 * 1024];
            Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(img, 3);
            Put(img, 0, 72, 4, 128, 80, 4, 24, 84, 4, 8, 88, 4, 32, 92, 4, 96, 96, 4, 4, 108, 1, 9, 109, 1, 0, 110, 1, 1, 510, 1, 0x55, 511, 1, 0xAA);
            Put(img, 24 * 512, 0, 4, -8, 4, 4, -1, 8, 4, -1, 16, 4, -1);       // FAT : bitmap (2) et racine (4)
            img[32 * 512] = 0x3F;                                               // bitmap : clusters 2 a 7 pris
            long root = 32 * 512 + 2 * 512;
            Put(img, root, 0, 1, 0x81, 20, 4, 2, 24, 4, 12);
            var set = new byte[96];
            Put(set, 0, 0, 1, 0x85, 1, 1, 2, 4, 2, 0x20, 32, 1, 0xC0, 33, 1, 3, 35, 1, 9, 40, 4, data.Length, 52, 4, 5, 56, 4, data.Length, 64, 1, 0xC1);
            Encoding.Unicode.GetBytes("photo.png").CopyTo(set, 66);
            Put(set, 0, 2, 2, ExFatSum(set));
            set.CopyTo(img, root + 32);
            Put(set, 0, 40, 4, 0, 52, 4, 0, 56, 4, 0);                          // juste apres : un fichier vide
            Put(set, 0, 2, 2, ExFatSum(set));
            set.CopyTo(img, root + 32 + set.Length);
            data.CopyTo(img, 32 * 512 + 3 * 512);
            var src = new MemorySource(img);
            string why;
            ExFatVolume v = ExFatVolume.Open(src, 0, out why);
            Assert.True(v.BitmapKnown, why);
            List<ExFatCandidate> found = ExFatRecovery.Analyze(v, true, null);
            Assert.Equal(2, found.Count);
            ExFatCandidate f = found[0];
            Assert.Equal("\\photo.png", f.Entry.OriginalPath);
            Assert.Equal(ContentStatus.Complete, f.Entry.Content);
            Assert.Equal(data, Content(src, f));
        }

        [Fact]
        public void Ext4AndNtfsGiveBackAKnownFile()
        {
            string dir = TempDir();
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 900).Select(i => "ligne " + i + "\n")));
                Directory.CreateDirectory(Path.Combine(dir, "in", "docs"));
                File.WriteAllBytes(Path.Combine(dir, "in", "docs", "note.txt"), data);
                string ext = Path.Combine(dir, "ext.img"), ntfs = Path.Combine(dir, "ntfs.img");
                Tool("mkfs.ext4", "-q -F -d " + Path.Combine(dir, "in") + " " + ext + " 4M");
                using (var fs = File.Create(ntfs)) fs.SetLength(8 << 20);
                Tool("mkntfs", "-F -q -Q " + ntfs);
                Tool("ntfscp", "-f " + ntfs + " " + Path.Combine(dir, "in", "docs", "note.txt") + " note.txt");

                foreach (string img in new[] { ext, ntfs })
                    using (var src = new ImageFileSource(img, 512))
                    {
                        string why, fs = RecoveryPartitions.FindVolumes(src).Single().FileSystem;
                        FsCandidate f = fs == "ext4"
                            ? (FsCandidate)ExtRecovery.Analyze(ExtVolume.Open(src, 0, src.Length, out why), true, null).Single(c => c.Name == "note.txt")
                            : NtfsRecovery.Analyze(NtfsVolume.Open(src, 0, src.Length, out why), true, null).Single(c => c.Name == "note.txt");
                        Assert.Equal(img == ext ? "ext4 \\docs\\note.txt" : "NTFS \\note.txt", fs + " " + f.Entry.OriginalPath);
                        Assert.Equal(ContentStatus.Complete, f.Entry.Content);
                        Assert.Equal(data, Content(src, f));
                    }
            }
            finally { Directory.Delete(dir, true); }
        }

        // ---- partition perdue

        [Fact]
        public void PartitionDiscoveryFindsAVolumeWhoseTableEntryWasWiped()
        {
            byte[] disk = Fat32(new byte[3 << 20], 1 << 20);
            disk[510] = 0x55; disk[511] = 0xAA;                                 // MBR present, table effacee
            var src = new MemorySource(disk);
            Assert.Empty(RecoveryPartitions.FindVolumes(src));
            PartitionCandidate c = PartitionDiscovery.Scan(src, null).Single();
            Assert.Equal(1L << 20, c.Offset);
            Assert.Equal("FAT32", c.FileSystem);
            Assert.Equal(PartitionConfidence.Confirmed, c.Confidence);
            Assert.True(c.Explorable);
            Assert.False(c.InCurrentTable);
            Assert.Equal("TEST", c.Label);
            // coupe par la fin de l'image, le volume ne s'ouvre pas mais reste a son debut
            c = PartitionDiscovery.Scan(new MemorySource(disk.Take(3 << 19).ToArray()), null).Single();
            Assert.Equal(1L << 20, c.Offset);
            Assert.False(c.BootIsBackup);
        }
    }
}
