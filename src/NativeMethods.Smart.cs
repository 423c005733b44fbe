using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    internal static partial class NativeMethods
    {
        const uint RawGenericRead = 0x80000000, RawGenericWrite = 0x40000000;
        const uint RawShareRead = 1, RawShareWrite = 2, RawShareDelete = 4;
        const uint RawOpenExisting = 3;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileRaw(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Poignée brute sur un disque physique (\\.\PhysicalDriveN) pour les IOCTL :
        /// lecture, plus écriture si <paramref name="write"/> (les commandes ATA/NVMe en
        /// passe-plat l'exigent). IOException portant la Win32Exception en cas d'échec.
        /// </summary>
        public static SafeFileHandle OpenRaw(string path, bool write, bool delete)
        {
            uint access = RawGenericRead | (write ? RawGenericWrite : 0);
            uint share = RawShareRead | RawShareWrite | (delete ? RawShareDelete : 0);
            SafeFileHandle h = CreateFileRaw(path, access, share, IntPtr.Zero, RawOpenExisting, 0, IntPtr.Zero);
            if (h.IsInvalid)
            {
                var err = new Win32Exception(Marshal.GetLastWin32Error());
                h.Dispose();
                throw new IOException("Ouverture de " + path + " impossible : " + err.Message, err);
            }
            return h;
        }
    }
}
