using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Acces Windows en lecture seule aux disques physiques : ouverture sans droit d'ecriture,
    /// taille, tailles de secteur, modele et numero de serie (IOCTL), et disques physiques
    /// portant un chemin (extensions du volume).
    /// </summary>
    public static class RecoveryNative
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        private const int StorageDeviceProperty = 0, StorageAccessAlignmentProperty = 6;
        private const int ERROR_MORE_DATA = 234;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string path, StringBuilder volumePath, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

        public static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>Ouvre un peripherique (\\.\PhysicalDriveN) en lecture seule, partage avec le systeme.</summary>
        public static FileStream OpenReadOnly(string path)
        {
            return new FileStream(NativeMethods.OpenRaw(path, true, false), FileAccess.Read, 1, false);
        }

        /// <summary>Taille du disque en octets (IOCTL_DISK_GET_LENGTH_INFO).</summary>
        public static long DiskLength(SafeFileHandle h)
        {
            byte[] o = Ioctl(h, NativeMethods.IOCTL_DISK_GET_LENGTH_INFO, null, 8);
            return BitConverter.ToInt64(o, 0);
        }

        /// <summary>Tailles de secteur logique et physique. Sans descripteur d'alignement (ponts USB),
        /// la geometrie donne la taille logique, prise aussi comme physique.</summary>
        public static void SectorSizes(SafeFileHandle h, out int logical, out int physical)
        {
            try
            {
                byte[] o = Ioctl(h, IOCTL_STORAGE_QUERY_PROPERTY, Query(StorageAccessAlignmentProperty), 28);
                logical = (int)BitConverter.ToUInt32(o, 16);
                physical = (int)BitConverter.ToUInt32(o, 20);
                if (logical > 0 && physical > 0) return;
            }
            catch (Win32Exception) { }
            // DISK_GEOMETRY_EX : Cylinders(8) MediaType(4) TracksPerCylinder(4) SectorsPerTrack(4) BytesPerSector(4)
            byte[] g = Ioctl(h, NativeMethods.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 256);
            logical = (int)BitConverter.ToUInt32(g, 20);
            physical = logical;
        }

        /// <summary>Modele (fabricant + produit) et numero de serie annonces par le peripherique.</summary>
        public static void DeviceDescriptor(SafeFileHandle h, out string model, out string serial)
        {
            // STORAGE_DEVICE_DESCRIPTOR : Version(4) Size(4) 4 octets de type, puis les positions des chaines :
            // VendorIdOffset(12) ProductIdOffset(16) ProductRevisionOffset(20) SerialNumberOffset(24)
            byte[] o = Ioctl(h, IOCTL_STORAGE_QUERY_PROPERTY, Query(StorageDeviceProperty), 1024);
            string vendor = Ascii(o, (int)BitConverter.ToUInt32(o, 12));
            string product = Ascii(o, (int)BitConverter.ToUInt32(o, 16));
            model = (vendor.Length > 0 ? vendor + " " : "") + product;
            serial = Ascii(o, (int)BitConverter.ToUInt32(o, 24));
        }

        /// <summary>Numeros des disques physiques sur lesquels se trouve le volume qui porte ce chemin.</summary>
        public static List<int> PhysicalDisksOf(string path)
        {
            string full = Path.GetFullPath(path);
            var mount = new StringBuilder(1024);
            if (!GetVolumePathName(full, mount, mount.Capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Volume introuvable pour " + full);
            var volume = new StringBuilder(1024);
            if (!GetVolumeNameForVolumeMountPoint(mount.ToString(), volume, volume.Capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Le dossier " + full + " n'est pas sur un volume local");
            // \\?\Volume{GUID}\ : le peripherique s'ouvre sans la barre finale, sans droit d'acces.
            string dev = volume.ToString().TrimEnd('\\');
            var disks = new List<int>();
            using (SafeFileHandle h = NativeMethods.OpenRaw(dev, false, false))
            {
                // VOLUME_DISK_EXTENTS : NumberOfDiskExtents(4) + alignement(4), puis DISK_EXTENT de 24 octets
                // (DiskNumber(4) + alignement(4) + StartingOffset(8) + ExtentLength(8)).
                byte[] o = Ioctl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 8 + 24 * 32);
                int n = (int)BitConverter.ToUInt32(o, 0);
                for (int i = 0; i < n && 8 + 24 * i + 4 <= o.Length; i++)
                {
                    int d = (int)BitConverter.ToUInt32(o, 8 + 24 * i);
                    if (!disks.Contains(d)) disks.Add(d);
                }
            }
            return disks;
        }

        // STORAGE_PROPERTY_QUERY : PropertyId(4) QueryType(4, 0 = PropertyStandardQuery) AdditionalParameters(4)
        private static byte[] Query(int propertyId)
        {
            var q = new byte[12];
            BitConverter.GetBytes(propertyId).CopyTo(q, 0);
            return q;
        }

        private static byte[] Ioctl(SafeFileHandle h, uint code, byte[] input, int outSize)
        {
            var o = new byte[outSize];
            int got;
            if (!NativeMethods.DeviceIoControl(h, code, input, input == null ? 0 : input.Length, o, o.Length, out got, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_MORE_DATA) throw new Win32Exception(err);
            }
            return o;
        }

        private static string Ascii(byte[] b, int off)
        {
            if (off <= 0 || off >= b.Length) return "";
            int end = off;
            while (end < b.Length && b[end] != 0) end++;
            return Encoding.ASCII.GetString(b, off, end - off).Trim();
        }
    }
}
