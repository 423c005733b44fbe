namespace DiskCloner
{
    /// <summary>Rôle d'une partition, d'après son type GPT ou MBR.</summary>
    public enum PartitionRole { Data, Boot, Reserved, Recovery }

    public sealed partial class PartitionInfo
    {
        /// <summary>Boot : partition système EFI (GPT, ou type 0xEF en MBR), celle que le micrologiciel démarre.</summary>
        public PartitionRole Role
        {
            get
            {
                string g = (GptType ?? "").Trim('{', '}').ToLowerInvariant();
                if (g == "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" || (g.Length == 0 && MbrType == 0xEF)) return PartitionRole.Boot;
                if (g == "e3c9e316-0b5c-4db8-817d-f92df00215ae") return PartitionRole.Reserved;
                if (g == "de94bba4-06d1-4d40-a16a-bfd50179d6ac" || (g.Length == 0 && MbrType == 0x27)) return PartitionRole.Recovery;
                return PartitionRole.Data;
            }
        }
    }
}
