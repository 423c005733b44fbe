using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner.Repair
{
    /// <summary>One executed repair: what was done, its outcome, and a user-facing note.</summary>
    public sealed class RepairItemResult
    {
        public string ActionId = "";
        public string Title = "";
        public bool Ok;
        public int Sectors;
        public string Text = "";
        public DateTime Time = DateTime.Now;
    }

    /// <summary>
    /// A crash-safe undo journal.
    /// File layout: magic + the target key it belongs to, then repeated records of
    /// <c>0xA5 │ offset i64 │ length i32 │ crc32 │ bytes</c>. Records are appended and
    /// <b>flushed before</b> the corresponding write touches the target, so an interrupted
    /// write can be undone — and a torn final record is simply ignored.
    /// </summary>
    public sealed class UndoJournal : IDisposable
    {
        private const string Magic = "DCESUNDO1";
        private readonly FileStream _fs;
        public readonly string Path;
        public readonly string TargetKey;

        public UndoJournal(string path, string targetKey)
        {
            Path = path;
            TargetKey = targetKey ?? "";
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            bool fresh = !File.Exists(path) || new FileInfo(path).Length == 0;
            _fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            try
            {
                if (fresh) WriteHeader();
                else
                {
                    string key = ReadHeaderKey(_fs);
                    if (key != TargetKey) throw new InvalidOperationException("Ce journal appartient a une autre copie.");
                    long end = ReadRecords(_fs, null);
                    _fs.SetLength(end);
                    _fs.Seek(end, SeekOrigin.Begin);
                }
            }
            catch (Exception) { _fs.Dispose(); throw; }
        }

        private void WriteHeader()
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms, Encoding.UTF8);
            bw.Write(Encoding.ASCII.GetBytes(Magic));
            byte[] key = Encoding.UTF8.GetBytes(TargetKey);
            bw.Write(key.Length);
            bw.Write(key);
            bw.Flush();
            byte[] b = ms.ToArray();
            _fs.Write(b, 0, b.Length);
            _fs.Flush(true);
        }

        public static string ReadHeaderKey(Stream s)
        {
            s.Seek(0, SeekOrigin.Begin);
            var br = new BinaryReader(s, Encoding.UTF8);
            byte[] m = br.ReadBytes(Magic.Length);
            if (Encoding.ASCII.GetString(m) != Magic) throw new InvalidOperationException("Journal d'annulation illisible.");
            int len = br.ReadInt32();
            if (len < 0 || len > 4096) throw new InvalidOperationException("Journal d'annulation corrompu.");
            return Encoding.UTF8.GetString(br.ReadBytes(len));
        }

        /// <summary>
        /// Log the original bytes of a range <b>before</b> it is overwritten. The whole
        /// record is written in one piece and flushed to disk before returning.
        /// </summary>
        public void Record(long offset, byte[] original)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write((byte)0xA5);
            bw.Write(offset);
            bw.Write(original.Length);
            bw.Write(GptFixer.Crc32(original, 0, original.Length));
            bw.Write(original);
            bw.Flush();
            byte[] b = ms.ToArray();
            _fs.Write(b, 0, b.Length);
            _fs.Flush(true);
        }

        public void Dispose() { _fs.Dispose(); }

        /// <summary>Read every complete record; a torn tail record is dropped silently.</summary>
        public static List<Entry> ReadAll(String path, out String key)
        {
            var list = new List<Entry>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                key = ReadHeaderKey(fs);
                ReadRecords(fs, list);
            }
            return list;
        }

        // Reads the complete records from the current position into list (when given) and
        // returns where the last one ends: a torn or corrupt tail record stops the reading.
        private static long ReadRecords(Stream fs, List<Entry> list)
        {
            var br = new BinaryReader(fs);
            long end = fs.Position;
            while (fs.Position < fs.Length)
            {
                try
                {
                    byte marker = br.ReadByte();
                    if (marker != 0xA5) break;
                    long offset = br.ReadInt64();
                    int len = br.ReadInt32();
                    uint crc = br.ReadUInt32();
                    if (len < 0 || len > 64 << 20 || fs.Position + len > fs.Length) break;
                    byte[] data = br.ReadBytes(len);
                    if (data.Length != len || GptFixer.Crc32(data, 0, data.Length) != crc) break;
                    if (list != null) list.Add(new Entry { Offset = offset, Data = data });
                    end = fs.Position;
                }
                catch (EndOfStreamException) { break; }
            }
            return end;
        }

        public sealed class Entry
        {
            public long Offset;
            public byte[] Data;
        }
    }
}
