using System.Management;

namespace DiskCloner.Surface
{
    /// <summary>Côté Windows de la réparation de surface : relevé SMART, vitesse de rotation et type de support.</summary>
    public static class SurfaceWin
    {
        public static SmartSnap Snap(DiskInfo d, out int rpm, out string media)
        {
            var snap = new SmartSnap();
            SmartRawInfo raw = SmartRaw.Read(d.Number, d.BusType);
            rpm = raw.Identity != null ? raw.Identity.RotationRpm : 0;
            media = "";
            try { media = DiskHealth.Read(d.Number, d.BusType).MediaType ?? ""; }
            catch (ManagementException) { }
            if (raw.Supported && !raw.IsNvme && raw.Attributes.Count > 0)
            {
                snap.Available = true;
                foreach (SmartAttribute a in raw.Attributes)
                {
                    if (a.Id == 0xC5) { snap.HavePending = true; snap.Pending = a.RawValue & 0xFFFFFFFFUL; }
                    if (a.Id == 0x05) { snap.HaveRealloc = true; snap.Realloc = a.RawValue & 0xFFFFFFFFUL; }
                }
                snap.Score = SmartRaw.EstimateScoreFromAttributes(raw.Attributes);
            }
            return snap;
        }
    }
}
