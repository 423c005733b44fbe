using System;

namespace DiskCloner
{
    /// <summary>
    /// Lecture de la santé d'un disque à la demande (DiskInfo.Health) : la température sert
    /// au contrôle thermique du sauvetage, relue à chaque passage.
    /// </summary>
    public sealed class DiskHealthSnapshot
    {
        /// <summary>Température que le disque n'annonce pas (ni par Windows ni par S.M.A.R.T.).</summary>
        public const long UnknownTemperature = long.MinValue;

        private readonly DiskInfo _disk;

        public DiskHealthSnapshot(DiskInfo disk) { _disk = disk; }

        /// <summary>
        /// Température en millièmes de degré : compteurs de fiabilité de Windows d'abord,
        /// sinon S.M.A.R.T. brut (journal NVMe, attributs 194/190).
        /// </summary>
        public long ReadTemperatureMilliCelsius()
        {
            double? c = DiskHealth.Read(_disk.Number, _disk.BusType).TemperatureC;
            if (!c.HasValue)
            {
                SmartRawInfo raw = SmartRaw.Read(_disk.Number, _disk.BusType);
                if (raw.IsNvme && raw.Nvme != null && raw.Nvme.TemperatureC > 0) c = raw.Nvme.TemperatureC;
                else c = SmartRaw.EstimateTemperatureFromAttributes(raw.Attributes);
            }
            return c.HasValue ? (long)Math.Round(c.Value * 1000) : UnknownTemperature;
        }
    }
}
