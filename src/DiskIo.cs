using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    /// <summary>
    /// Lecture/écriture positionnée sur un disque brut (\\.\PhysicalDriveN, volume, instantané)
    /// par kernel32, ou sur un simple fichier (image de disque, tests).
    /// Sur un périphérique, les accès non alignés sur le secteur passent par un tampon aligné.
    /// </summary>
    public sealed class DiskIo : IDisposable
    {
        private SafeFileHandle _h;
        private FileStream _fs;
        private int _sector = 512;
        private readonly object _lock = new object();

        public string Path { get; private set; }

        /// <summary>read/write : accès demandés ; delete : partage aussi en suppression (FILE_SHARE_DELETE).</summary>
        public static DiskIo Open(string path, bool read = true, bool write = false, bool delete = false)
        {
            var io = new DiskIo { Path = path };
            bool device = path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal);
            if (!device)
            {
                FileAccess access = write ? (read ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
                FileShare share = FileShare.ReadWrite | (delete ? FileShare.Delete : FileShare.None);
                io._fs = new FileStream(path, write ? FileMode.OpenOrCreate : FileMode.Open, access, share, 1, FileOptions.None);
                return io;
            }
            uint acc = (read ? NativeMethods.GENERIC_READ : 0) | (write ? NativeMethods.GENERIC_WRITE : 0);
            uint shr = NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE | (delete ? NativeMethods.FILE_SHARE_DELETE : 0);
            io._h = NativeMethods.CreateFile(path, acc, shr, IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
            if (io._h.IsInvalid)
            {
                var w = new Win32Exception(Marshal.GetLastWin32Error());
                io._h.Dispose();
                throw new IOException("Ouverture impossible de " + path + " : " + w.Message, w);
            }
            byte[] geo = new byte[256];
            int ret;
            if (NativeMethods.DeviceIoControl(io._h, NativeMethods.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, geo, geo.Length, out ret, IntPtr.Zero) && ret >= 24)
            {
                int bps = BitConverter.ToInt32(geo, 20);
                if (bps >= 512 && (bps & (bps - 1)) == 0) io._sector = bps;
            }
            return io;
        }

        public int Read(long offset, byte[] buffer, int count) { return Read(offset, buffer, 0, count); }

        /// <summary>Lit count octets à offset ; renvoie le nombre d'octets lus (moins en fin de support).</summary>
        public int Read(long offset, byte[] buffer, int index, int count)
        {
            lock (_lock)
            {
                if (_fs != null)
                {
                    _fs.Seek(offset, SeekOrigin.Begin);
                    int got = 0;
                    while (got < count)
                    {
                        int n = _fs.Read(buffer, index + got, count - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    return got;
                }
                if (offset % _sector == 0 && count % _sector == 0) return RawRead(offset, buffer, index, count);
                long start = offset / _sector * _sector;
                int span = (int)((offset + count + _sector - 1) / _sector * _sector - start);
                byte[] tmp = new byte[span];
                int r = RawRead(start, tmp, 0, span);
                int avail = (int)Math.Max(0, Math.Min(count, r - (offset - start)));
                Buffer.BlockCopy(tmp, (int)(offset - start), buffer, index, avail);
                return avail;
            }
        }

        public void Write(long offset, byte[] buffer, int count) { Write(offset, buffer, 0, count); }

        public void Write(long offset, byte[] buffer, int index, int count)
        {
            lock (_lock)
            {
                if (_fs != null)
                {
                    _fs.Seek(offset, SeekOrigin.Begin);
                    _fs.Write(buffer, index, count);
                    return;
                }
                if (offset % _sector == 0 && count % _sector == 0) { RawWrite(offset, buffer, index, count); return; }
                // écriture partielle d'un secteur : lecture, modification, réécriture du secteur entier
                long start = offset / _sector * _sector;
                int span = (int)((offset + count + _sector - 1) / _sector * _sector - start);
                byte[] tmp = new byte[span];
                if (RawRead(start, tmp, 0, span) < span)
                    throw new IOException("Lecture impossible avant écriture à la position " + start + ".");
                Buffer.BlockCopy(buffer, index, tmp, (int)(offset - start), count);
                RawWrite(start, tmp, 0, span);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                if (_fs != null) { _fs.Flush(true); return; }
                if (!NativeMethods.FlushFileBuffers(_h)) throw Error("Vidage du cache impossible");
            }
        }

        public void Dispose()
        {
            if (_fs != null) { _fs.Dispose(); _fs = null; }
            if (_h != null) { _h.Dispose(); _h = null; }
        }

        private void Seek(long offset)
        {
            long pos;
            if (!NativeMethods.SetFilePointerEx(_h, offset, out pos, 0)) throw Error("Positionnement impossible à " + offset);
        }

        private int RawRead(long offset, byte[] buffer, int index, int count)
        {
            Seek(offset);
            byte[] dst = index == 0 ? buffer : new byte[count];
            int got;
            if (!NativeMethods.ReadFile(_h, dst, count, out got, IntPtr.Zero))
                throw Error("Lecture impossible à la position " + offset);
            if (dst != buffer) Buffer.BlockCopy(dst, 0, buffer, index, got);
            return got;
        }

        private void RawWrite(long offset, byte[] buffer, int index, int count)
        {
            Seek(offset);
            byte[] src = buffer;
            if (index != 0) { src = new byte[count]; Buffer.BlockCopy(buffer, index, src, 0, count); }
            int done;
            if (!NativeMethods.WriteFile(_h, src, count, out done, IntPtr.Zero))
                throw Error("Écriture impossible à la position " + offset);
            if (done != count)
                throw new IOException("Écriture incomplète (" + done + "/" + count + " octets) à la position " + offset + ".");
        }

        private IOException Error(string what)
        {
            var w = new Win32Exception(Marshal.GetLastWin32Error());
            return new IOException(what + " : " + w.Message, w);
        }
    }

    /// <summary>Flux de longueur fixe sur un DiskIo (ne ferme pas le DiskIo).</summary>
    public sealed class DiskStream : Stream
    {
        private readonly DiskIo _io;
        private readonly long _length;
        private long _pos;

        public DiskStream(DiskIo io, long length)
        {
            _io = io;
            _length = length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return _length; } }
        public override long Position { get { return _pos; } set { _pos = value; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_pos >= _length) return 0;
            count = (int)Math.Min(count, _length - _pos);
            int n = _io.Read(_pos, buffer, offset, count);
            _pos += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_pos + count > _length) throw new IOException("Écriture au-delà de la fin du disque (position " + _pos + ").");
            _io.Write(_pos, buffer, offset, count);
            _pos += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _pos = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _pos + offset : _length + offset;
            return _pos;
        }

        public override void Flush() { _io.Flush(); }

        public override void SetLength(long value) { throw new NotSupportedException("La taille d'un disque ne se modifie pas."); }
    }
}
