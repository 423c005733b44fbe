using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    /// <summary>Données d'un volume NTFS (FSCTL_GET_NTFS_VOLUME_DATA).</summary>
    public sealed class NtfsVolumeData
    {
        public long TotalClusters;
        public long FreeClusters;
        public int BytesPerSector;
        public int BytesPerCluster;
        public long MftStartLcn;
        public long Mft2StartLcn;
    }

    /// <summary>Appels Win32 : disques et volumes bruts (kernel32), veille, coins de fenêtre (dwmapi).</summary>
    internal static partial class NativeMethods
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, FILE_SHARE_DELETE = 4;
        internal const uint OPEN_EXISTING = 3;

        internal const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
        internal const uint IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140;
        internal const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
        internal const uint FSCTL_LOCK_VOLUME = 0x00090018;
        internal const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
        internal const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
        internal const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;

        private const int ERROR_MORE_DATA = 234;
        private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001, ES_AWAYMODE_REQUIRED = 0x00000040;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle h, byte[] buffer, int toRead, out int read, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle h, byte[] buffer, int toWrite, out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(SafeFileHandle h, long distance, out long newPosition, uint moveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushFileBuffers(SafeFileHandle h);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuffer, int inSize,
            byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Empêche (ou permet à nouveau) la mise en veille pendant une opération longue.</summary>
        public static void PreventSleep(bool prevent)
        {
            SetThreadExecutionState(prevent ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED : ES_CONTINUOUS);
        }

        /// <summary>Coins arrondis de Windows 11 ; sans effet sur les versions qui ne les connaissent pas.</summary>
        public static void TryRoundCorners(IntPtr hwnd)
        {
            try
            {
                int pref = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>Ouvre un disque ou un volume brut. Échec : IOException dont l'InnerException
        /// est la Win32Exception (code d'erreur Windows).</summary>
        public static SafeFileHandle OpenRaw(string path, bool read, bool write)
        {
            uint access = (read ? GENERIC_READ : 0) | (write ? GENERIC_WRITE : 0);
            SafeFileHandle h = CreateFile(path, access, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h.IsInvalid)
            {
                var w = new Win32Exception(Marshal.GetLastWin32Error());
                h.Dispose();
                throw new IOException("Ouverture impossible de " + path + " : " + w.Message, w);
            }
            return h;
        }

        /// <summary>Flux sur \\.\PhysicalDriveN (lecture, ou lecture-écriture).</summary>
        public static FileStream OpenPhysicalDrive(uint diskNumber, bool write, int bufferSize)
        {
            SafeFileHandle h = OpenRaw(@"\\.\PhysicalDrive" + diskNumber, true, write);
            return new FileStream(h, write ? FileAccess.ReadWrite : FileAccess.Read, bufferSize);
        }

        /// <summary>Demande à Windows de relire la table de partitions du disque.</summary>
        public static void RefreshPartitionTable(uint diskNumber)
        {
            using (SafeFileHandle h = OpenRaw(@"\\.\PhysicalDrive" + diskNumber, true, true))
            {
                int ret;
                if (!DeviceIoControl(h, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out ret, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>Ouvre un volume (\\?\Volume{…} ou périphérique d'instantané) ; en lecture seule
        /// quand l'écriture est refusée (instantané VSS).</summary>
        public static SafeFileHandle OpenVolume(string path)
        {
            path = path.TrimEnd('\\');
            try { return OpenRaw(path, true, true); }
            catch (IOException e)
            {
                int err = ((Win32Exception)e.InnerException).NativeErrorCode;
                if (err != 5 && err != 19) throw;   // accès refusé / protégé en écriture
                return OpenRaw(path, true, false);
            }
        }

        public static bool LockVolume(SafeFileHandle volume)
        {
            int ret;
            return DeviceIoControl(volume, FSCTL_LOCK_VOLUME, null, 0, null, 0, out ret, IntPtr.Zero);
        }

        public static bool UnlockVolume(SafeFileHandle volume)
        {
            int ret;
            return DeviceIoControl(volume, FSCTL_UNLOCK_VOLUME, null, 0, null, 0, out ret, IntPtr.Zero);
        }

        /// <summary>Géométrie NTFS du volume ; null si le volume n'est pas NTFS.</summary>
        public static NtfsVolumeData GetNtfsVolumeData(SafeFileHandle volume)
        {
            byte[] o = new byte[96];
            int ret;
            if (!DeviceIoControl(volume, FSCTL_GET_NTFS_VOLUME_DATA, null, 0, o, o.Length, out ret, IntPtr.Zero) || ret < 80)
                return null;
            return new NtfsVolumeData
            {
                TotalClusters = BitConverter.ToInt64(o, 16),
                FreeClusters = BitConverter.ToInt64(o, 24),
                BytesPerSector = BitConverter.ToInt32(o, 40),
                BytesPerCluster = BitConverter.ToInt32(o, 44),
                MftStartLcn = BitConverter.ToInt64(o, 64),
                Mft2StartLcn = BitConverter.ToInt64(o, 72)
            };
        }

        /// <summary>Carte d'occupation des clusters (1 bit par cluster, 1 = utilisé) ;
        /// bits = nombre de clusters décrits ; null en cas d'échec.</summary>
        public static byte[] GetVolumeBitmap(SafeFileHandle volume, long totalClusters, out long bits)
        {
            bits = 0;
            byte[] input = new byte[8];                       // STARTING_LCN_INPUT_BUFFER : LCN 0
            byte[] o = new byte[16 + (totalClusters + 7) / 8 + 8];
            int ret;
            if (!DeviceIoControl(volume, FSCTL_GET_VOLUME_BITMAP, input, input.Length, o, o.Length, out ret, IntPtr.Zero)
                && Marshal.GetLastWin32Error() != ERROR_MORE_DATA)
                return null;
            if (BitConverter.ToInt64(o, 0) != 0) return null;   // la carte doit commencer au cluster 0
            bits = BitConverter.ToInt64(o, 8);
            int bytes = (int)Math.Min((bits + 7) / 8, ret - 16);
            if (bytes < (bits + 7) / 8) return null;          // carte tronquée
            byte[] map = new byte[bytes];
            Buffer.BlockCopy(o, 16, map, 0, bytes);
            return map;
        }
    }
}
