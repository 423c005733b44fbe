namespace DiskCloner.Recovery
{
    /// <summary>
    /// Identite de la source : type + taille + taille de secteur + numero de
    /// serie + empreinte du debut. Sans numero de serie ni empreinte, SameAs
    /// refuse de conclure.
    /// </summary>
    public sealed class SourceIdentity
    {
        public string Kind = "";          // "physical" ou "file"
        public long SizeBytes;
        public string Model = "";
        public string Serial = "";
        public string Path = "";          // \\.\PhysicalDrive2 ou chemin de l'image
        public int LogicalSectorSize = 512;
        public int PhysicalSectorSize = 512;
        public string Fingerprint = "";
        public bool Ambiguous;

        public bool SameAs(SourceIdentity o, out string why)
        {
            why = "";
            if (o == null) { why = "identite absente"; return false; }
            if (Kind != o.Kind) { why = "type de source different"; return false; }
            if (SizeBytes != o.SizeBytes) { why = "taille differente"; return false; }
            if (LogicalSectorSize != o.LogicalSectorSize) { why = "taille de secteur differente"; return false; }
            // Serial and fingerprint are compared only when both sides have one, so an empty value
            // never causes a mismatch.
            if (Serial.Length > 0 && o.Serial.Length > 0 && Serial != o.Serial)
            { why = "numero de serie different"; return false; }
            if (Fingerprint.Length > 0 && o.Fingerprint.Length > 0 && Fingerprint != o.Fingerprint)
            { why = "empreinte du debut du support differente"; return false; }
            // At least one of them must also be present on both sides. Model, Path,
            // PhysicalSectorSize and Ambiguous are never compared.
            if (!(Serial.Length > 0 && o.Serial.Length > 0) && !(Fingerprint.Length > 0 && o.Fingerprint.Length > 0))
            { why = "identite insuffisante (ni numero de serie ni empreinte)"; return false; }
            return true;
        }
    }
}
