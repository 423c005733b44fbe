using System;
using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>
    /// Disque physique tel que le décrit MSFT_Disk (rempli par DiskService.GetDisks),
    /// avec les libellés lus par l'interface.
    /// </summary>
    public sealed class DiskInfo
    {
        public uint Number;
        public string FriendlyName = "";
        public string SerialNumber = "";
        public string FirmwareVersion = "";
        public ulong Size;
        public ushort BusType;                // 7 = USB, 17 = NVMe…
        public ushort PartitionStyle;         // 0 = non initialisé, 1 = MBR, 2 = GPT
        public bool IsSystem;
        public bool IsBoot;
        public bool IsOffline;
        public uint LogicalSectorSize = 512;
        public int PartitionCount;            // MSFT_Disk.NumberOfPartitions
        public string Model = "";             // MSFT_Disk.Model
        public string VendorId = "";          // « ven_ » de l'identifiant PnP (MSFT_Disk.Path)
        public string ProductId = "";         // « prod_ » de l'identifiant PnP

        private List<PartitionInfo> _partitions;

        /// <summary>Partitions du disque, espaces non alloués compris (MSFT_Partition), lues à la première demande.</summary>
        public List<PartitionInfo> Partitions
        {
            get
            {
                if (_partitions == null) _partitions = PartitionService.GetPartitions(Number, Size);
                return _partitions;
            }
        }

        /// <summary>Nom du premier volume nommé du disque ; "" s'il n'y en a pas.</summary>
        public string VolumeLabel
        {
            get
            {
                foreach (PartitionInfo p in Partitions)
                {
                    string l = p.VolumeLabel;
                    if (l.Length > 0) return l;
                }
                return "";
            }
        }

        /// <summary>Disque du système en cours, branché en interne (pas sur USB).</summary>
        public bool IsInternalSystem { get { return IsProtected && BusType != 7; } }

        /// <summary>Disque du système en cours : jamais d'écriture dessus.</summary>
        public bool IsProtected { get { return IsSystem || IsBoot; } }

        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(FriendlyName) ? "Disque " + Number : FriendlyName.Trim(); }
        }

        public string SizeFormatted { get { return Tri.TriEngine.FormatSize(Size); } }

        public string BusTypeName
        {
            get
            {
                switch (BusType)
                {
                    case 1: return "SCSI";
                    case 2: return "ATAPI";
                    case 3: return "ATA";
                    case 4: return "IEEE 1394";
                    case 6: return "Fibre Channel";
                    case 7: return "USB";
                    case 8: return "RAID";
                    case 9: return "iSCSI";
                    case 10: return "SAS";
                    case 11: return "SATA";
                    case 12: return "SD";
                    case 13: return "MMC";
                    case 14: case 15: return "Virtuel";
                    case 16: return "Espaces de stockage";
                    case 17: return "NVMe";
                    default: return "Inconnu";
                }
            }
        }

        public string PartitionStyleName
        {
            get { return PartitionStyle == 1 ? "MBR" : PartitionStyle == 2 ? "GPT" : "Non initialisé"; }
        }

        /// <summary>Identité stable d'un disque d'un balayage à l'autre (le numéro peut changer).</summary>
        public string IdentityKey
        {
            get
            {
                string serial = (SerialNumber ?? "").Trim();
                return (serial.Length > 0 ? serial : "#" + Number) + "|" + (FriendlyName ?? "").Trim() + "|" + Size;
            }
        }

        /// <summary>Identité plus état visible (numéro, hors ligne, table) : change quand l'affichage doit changer.</summary>
        public string StateKey
        {
            get { return IdentityKey + "|" + Number + "|" + (IsOffline ? "off" : "on") + "|" + PartitionStyle; }
        }

        /// <summary>Libellé d'un disque dans une liste de choix.</summary>
        public string PickerLabel
        {
            get { return "Disque " + Number + " · " + DisplayName + " · " + SizeFormatted + " · " + BusTypeName; }
        }

        public string HeaderLabel { get { return PickerLabel; } }
    }
}
