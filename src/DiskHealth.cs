using System;
using System.Collections.Generic;
using System.Management;

namespace DiskCloner
{
    /// <summary>
    /// Santé d'un disque selon Windows : MSFT_PhysicalDisk (état, support) et ses
    /// compteurs de fiabilité (MSFT_StorageReliabilityCounter, via GetReliabilityCounter).
    /// </summary>
    public static class DiskHealth
    {
        const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";
        const ushort BusUsb = 7;

        static readonly Dictionary<int, string> OpStatus = new Dictionary<int, string>
        {
            { 1, "Other" }, { 2, "OK" }, { 3, "Degraded" }, { 4, "Stressed" }, { 5, "Predictive Failure" },
            { 6, "Error" }, { 7, "Non-Recoverable Error" }, { 8, "Starting" }, { 9, "Stopping" }, { 10, "Stopped" },
            { 11, "In Service" }, { 12, "No Contact" }, { 13, "Lost Communication" }, { 14, "Aborted" },
            { 15, "Dormant" }, { 16, "Supporting Entity in Error" }, { 17, "Completed" }, { 18, "Power Mode" },
            { 0xD004, "Transient Error" }, { 0xD005, "Failed Media" }, { 0xD00D, "In Maintenance" }
        };

        public static DiskHealthInfo Read(uint number, ushort busType)
        {
            var info = new DiskHealthInfo();
            using (var searcher = new ManagementObjectSearcher(StorageScope,
                "SELECT * FROM MSFT_PhysicalDisk WHERE DeviceId = '" + number + "'"))
            using (ManagementObjectCollection found = searcher.Get())
            {
                foreach (ManagementObject pd in found)
                {
                    using (pd)
                    {
                        Fill(info, pd, busType);
                        return info;
                    }
                }
            }
            info.Note = "Windows ne décrit pas ce disque (MSFT_PhysicalDisk) : état non disponible.";
            return info;
        }

        static void Fill(DiskHealthInfo info, ManagementObject pd, ushort busType)
        {
            info.Available = true;
            int health = pd["HealthStatus"] == null ? 5 : Convert.ToInt32(pd["HealthStatus"]);
            switch (health)
            {
                case 0: info.Level = HealthLevel.Good; info.LevelLabel = "Bon"; break;
                case 1: info.Level = HealthLevel.Warning; info.LevelLabel = "À surveiller"; break;
                case 2: info.Level = HealthLevel.Critical; info.LevelLabel = "Critique"; break;
                default: info.Level = HealthLevel.Unknown; info.LevelLabel = "Inconnu"; break;
            }
            info.WindowsUnhealthy = health == 2;

            var ops = new List<string>();
            ushort[] codes = pd["OperationalStatus"] as ushort[];
            if (codes != null)
                foreach (ushort c in codes)
                {
                    string name;
                    ops.Add(OpStatus.TryGetValue(c, out name) ? name : "Code " + c);
                }
            info.OperationalStatus = string.Join(", ", ops.ToArray());

            int media = pd["MediaType"] == null ? 0 : Convert.ToInt32(pd["MediaType"]);
            info.MediaType = media == 3 ? "HDD" : media == 4 ? "SSD" : media == 5 ? "SCM" : "";

            if (health == 1) info.Warnings.Add("Windows signale ce disque comme « à surveiller ».");
            if (health == 2) info.Warnings.Add("Windows signale ce disque comme défaillant.");
            if (info.OperationalStatus.IndexOf("Predictive", StringComparison.OrdinalIgnoreCase) >= 0)
                info.Warnings.Add("Le disque annonce une panne prochaine (prédiction de défaillance).");

            ManagementBaseObject rc = null;
            try
            {
                ManagementBaseObject outp = pd.InvokeMethod("GetReliabilityCounter", null, null);
                if (outp != null) rc = outp["ReliabilityCounter"] as ManagementBaseObject;
            }
            catch (ManagementException ex)
            {
                info.Note = "Compteurs de fiabilité non lus : " + ex.Message.Trim();
            }
            if (rc == null)
            {
                if (info.Note.Length == 0)
                    info.Note = busType == BusUsb
                        ? "Boîtier USB : Windows ne transmet pas les compteurs de fiabilité du disque."
                        : "Windows ne fournit pas de compteurs de fiabilité pour ce disque.";
                return;
            }
            using (rc)
            {
                double? t = Num(rc, "Temperature"), tmax = Num(rc, "TemperatureMax");
                if (t.HasValue && t.Value > 0) info.TemperatureC = t;
                if (tmax.HasValue && tmax.Value > 0) info.TemperatureMaxC = tmax;
                double? wear = Num(rc, "Wear");
                if (wear.HasValue && info.MediaType != "HDD") info.WearPercentUsed = (int)wear.Value;
                info.PowerOnHours = ULong(rc, "PowerOnHours");
                info.PowerCycleCount = ULong(rc, "StartStopCycleCount");
                info.ReadErrorsUncorrected = ULong(rc, "ReadErrorsUncorrected");
                info.WriteErrorsUncorrected = ULong(rc, "WriteErrorsUncorrected");
            }
            ulong errs = (info.ReadErrorsUncorrected ?? 0UL) + (info.WriteErrorsUncorrected ?? 0UL);
            if (errs > 0) info.Warnings.Add(errs + " erreur(s) de lecture/écriture non corrigée(s).");
            if (info.WearPercentUsed.HasValue && info.WearPercentUsed.Value >= 90)
                info.Warnings.Add("Usure du SSD : " + info.WearPercentUsed.Value + " % de sa durée de vie consommée.");
        }

        static double? Num(ManagementBaseObject o, string name)
        {
            object v = o[name];
            return v == null ? (double?)null : Convert.ToDouble(v);
        }

        static ulong? ULong(ManagementBaseObject o, string name)
        {
            object v = o[name];
            return v == null ? (ulong?)null : Convert.ToUInt64(v);
        }
    }
}
