namespace DiskCloner.Recovery
{
	// Fragment d'un attribut non resident NTFS : Clusters clusters a partir du
	// cluster virtuel Vcn, places au cluster logique Lcn (Lcn = -1 : fragment creux).
	public sealed class NtfsRun
	{
		public long Vcn;
		public long Lcn;
		public long Clusters;
		public bool Sparse;
	}
}
