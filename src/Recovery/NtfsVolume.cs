using System;
using System.Collections.Generic;
using System.Text;
using static System.Math;

namespace DiskCloner.Recovery
{
	// ============================================================================
	// NTFS file recovery — a volume interpreter of its own, independent of any
	// mounting: the source is only ever read. NTFS keeps the records it deletes —
	// the directory entry is flagged free, but the data attribute still lists the
	// cluster runs and, as long as those clusters were not reused, the bytes are
	// intact on the disk. The reallocation bitmap is the authority that decides.
	// ============================================================================

	public sealed class NtfsFile
	{
		public long Record;
		public string Name = "";
		public long ParentRecord = -1;
		public int Sequence;
		public readonly List<NtfsRun> Runs = new List<NtfsRun>();
		public byte[] Resident;
		public long Lsn;
		public bool InUse;
		public bool IsDirectory;
		public int ParentSequence;
		public long Size;
		public long InitSize = -1;
		public bool HasAttributeList;
		public bool Compressed;
		public bool Encrypted;
		public DateTime Created;
		public DateTime Modified;
		public string Problem = "";
	}

	public sealed class NtfsVolume
	{
		public readonly IReadOnlySource Source;
		public readonly long Offset;
		public readonly List<NtfsRun> MftRuns = new List<NtfsRun>();
		public int BytesPerSector;
		public int ClusterSize;
		public int RecordSize;
		public long TotalClusters;
		public long MftLcn;
		public bool UsedBackupBoot;
		public long RecordCount;
		public string Warning = "";
		private byte[] _bitmap;
		public static bool LooksLikeNtfsBoot(byte[] b, int o)
		{
			return b.Length >= o + 512
				&& Encoding.ASCII.GetString(b, o + 3, 8) == "NTFS    "
				&& b[o + 510] == 0x55 && b[o + 511] == 0xAA;
		}
		public static NtfsVolume Open(IReadOnlySource src, long offset, long volumeLength, out string why)
		{
			why = "";
			NtfsVolume v = new NtfsVolume(src, offset);
			byte[] boot = new byte[512];
			ReadResult r = src.Read(offset, boot, 0, 512);
			if (!r.Complete || !v.ParseBoot(boot))
			{
				// The principal boot sector can be damaged while the copy at the
				// end of the volume is intact.
				bool recovered = false;
				if (volumeLength >= 1024)
				{
					int[] sizes = { 512, 4096, 1024, 2048 };
					for (int s = 0; s < sizes.Length; s++)
					{
						if (volumeLength < sizes[s] * 2L) continue;
						r = src.Read(offset + volumeLength - sizes[s], boot, 0, 512);
						if (r.Complete && v.ParseBoot(boot) && v.BytesPerSector == sizes[s])
						{
							v.UsedBackupBoot = true;
							recovered = true;
							break;
						}
					}
				}
				if (!recovered)
				{
					why = volumeLength >= 1024
						? "secteur de demarrage NTFS illisible ou invalide (principal et copie)"
						: "secteur de demarrage NTFS illisible ou invalide";
					return null;
				}
			}

			byte[] rec0 = v.ReadRecordAt(v.MftLcn * (long)v.ClusterSize);
			NtfsFile mft = rec0 == null ? null : v.ParseRecord(rec0, 0);
			if (mft == null || mft.Runs.Count == 0)
			{
				why = "table des fichiers (MFT) illisible";
				return null;
			}
			// $MFT extends itself through an attribute list: the base record alone
			// lists only part of its runs. Map what it shows, then parse it once
			// more so the extension records can be read through that mapping.
			if (mft.HasAttributeList)
			{
				v.MftRuns.AddRange(mft.Runs);
				v.RecordCount = Max(16, Min(mft.Size / v.RecordSize, 1L << 32));
				NtfsFile full = v.ParseRecord(rec0, 0);
				v.MftRuns.Clear();
				if (full != null && full.Runs.Count >= mft.Runs.Count) mft = full;
				if (mft.Problem.Length > 0)
					v.Warning = "La table des fichiers (MFT) est tres fragmentee et n'a pas pu etre lue en entier : des fichiers peuvent manquer a cette liste.";
			}
			else if (mft.Problem.Length > 0)
				v.Warning = "La table des fichiers (MFT) presente une anomalie (" + mft.Problem + ") : des fichiers peuvent manquer a cette liste.";
			v.MftRuns.AddRange(mft.Runs);
			long clusters = 0; foreach (NtfsRun r2 in mft.Runs) clusters += r2.Clusters;
			v.RecordCount = Min(mft.Size, clusters * v.ClusterSize) / v.RecordSize;
			if (v.RecordCount <= 0 || v.RecordCount > 1L << 32)
			{ why = "taille de MFT incoherente"; return null; }
			v.LoadBitmap();
			return v;
		}

		private NtfsVolume(IReadOnlySource src, long offset) { Source = src; Offset = offset; }

		private bool ParseBoot(byte[] b)
		{
			if (!LooksLikeNtfsBoot(b, 0)) return false;
			int bps = BitConverter.ToUInt16(b, 11);
			if (bps != 512 && bps != 1024 && bps != 2048 && bps != 4096) return false;
			int spc = b[13];
			long clusterSize = spc <= 128 ? spc : (1L << (256 - spc));
			if (clusterSize <= 0 || clusterSize > 4096 || (clusterSize & (clusterSize - 1)) != 0) return false;
			long cs = bps * clusterSize;
			if (cs > 2 * 1024 * 1024) return false;
			long totalSectors = BitConverter.ToInt64(b, 40);
			long mftLcn = BitConverter.ToInt64(b, 48);
			int rawRec = (sbyte)b[64];
			long recordSize = rawRec > 0 ? rawRec * cs : (1L << -rawRec);
			if (recordSize < 256 || recordSize > 65536) return false;
			if (totalSectors <= 0) return false;
			long clusters = totalSectors / clusterSize;
			if (mftLcn <= 0 || mftLcn >= clusters) return false;
			BytesPerSector = bps; ClusterSize = (int)cs; RecordSize = (int)recordSize;
			TotalClusters = clusters; MftLcn = mftLcn; return true;
		}

		// Reads a record at a known address (used before the $MFT mapping exists).
		private byte[] ReadRecordAt(long volumeOffset)
		{
			byte[] rec = new byte[RecordSize];
			ReadResult r = Source.Read(Offset + volumeOffset, rec, 0, RecordSize);
			if (!r.Complete) return null;
			if (!ApplyFixups(rec)) return null;
			return rec;
		}

		public byte[] ReadRecord(long record)
		{
			long off = record * RecordSize;
			long vcn = off / ClusterSize;
			int inCluster = (int)(off % ClusterSize);
			foreach (NtfsRun r in MftRuns)
			{
				if (r.Sparse || vcn < r.Vcn || vcn >= r.Vcn + r.Clusters) continue;
				long lcn = r.Lcn + (vcn - r.Vcn);
				if (RecordSize > ClusterSize - inCluster && vcn + 1 >= r.Vcn + r.Clusters)
				{
					// The record crosses the fragment boundary: assemble it from the
					// next run rather than read into the adjacent clusters.
					byte[] two = new byte[RecordSize];
					int first = ClusterSize - inCluster;
					if (!Source.Read(Offset + lcn * ClusterSize + inCluster, two, 0, first).Complete) return null;
					long l2 = LcnOf(vcn + 1);
					if (l2 < 0 || !Source.Read(Offset + l2 * ClusterSize, two, first, RecordSize - first).Complete) return null;
					return ApplyFixups(two) ? two : null;
				}
				return ReadRecordAt(lcn * (long)ClusterSize + inCluster);
			}
			return null;
		}

		private long LcnOf(long vcn)
		{
			foreach (NtfsRun r in MftRuns)
				if (!r.Sparse && vcn >= r.Vcn && vcn < r.Vcn + r.Clusters)
					return r.Lcn + (vcn - r.Vcn);
			return -1;
		}

		// The update sequence array keeps the last two bytes of every 512-byte
		// sector so a torn write can be detected; the true bytes are stored in
		// the array and must be swapped back before anything is parsed.
		private bool ApplyFixups(byte[] b)
		{
			if (b.Length < 48 || Encoding.ASCII.GetString(b, 0, 4) != "FILE") return false;
			int usaOff = BitConverter.ToUInt16(b, 4);
			int usaCount = BitConverter.ToUInt16(b, 6);
			if (usaCount < 1 || usaOff + usaCount * 2 > b.Length || (usaCount - 1) * 512 != b.Length)
				return false;
			ushort usn = BitConverter.ToUInt16(b, usaOff);
			for (int i = 1; i < usaCount; i++)
			{
				int end = i * 512 - 2;
				if (BitConverter.ToUInt16(b, end) != usn) return false; // torn write
				b[end] = b[usaOff + i * 2];
				b[end + 1] = b[usaOff + i * 2 + 1];
			}
			return true;
		}

		public NtfsFile ParseRecord(byte[] b, long record)
		{
			try { return ParseRecordCore(b, record); }
			catch (Exception) { return new NtfsFile { Record = record, Problem = "enregistrement incoherent" }; }
		}

		private NtfsFile ParseRecordCore(byte[] b, long record)
		{
			NtfsFile f = new NtfsFile { Record = record };
			f.Sequence = BitConverter.ToUInt16(b, 16);
			f.Lsn = BitConverter.ToInt64(b, 8);
			int flags = BitConverter.ToUInt16(b, 22);
			f.InUse = (flags & 1) != 0;
			f.IsDirectory = (flags & 2) != 0;
			long baseRef = BitConverter.ToInt64(b, 32) & 0xFFFFFFFFFFFFL;
			if (baseRef != 0) return null; // extension record: merged by its base
			int used = (int)Min(BitConverter.ToUInt32(b, 24), (uint)b.Length);
			int at = BitConverter.ToUInt16(b, 20);
			int nameRank = -1;
			List<long> attrList = null;
			for (int guard = 0; guard < 256 && at + 16 <= used; guard++)
			{
				uint type = BitConverter.ToUInt32(b, at);
				if (type == 0xFFFFFFFF) break;
				int len = (int)BitConverter.ToUInt32(b, at + 4);
				if (len < 16 || (long)at + len > used) { f.Problem = "attribut tronque"; break; }
				bool nres = b[at + 8] != 0;
				int nameLen = b[at + 9];
				int dataFlags = BitConverter.ToUInt16(b, at + 12);
				if (nres && len < 64) { f.Problem = "attribut non residents tronque"; break; }
				if (!nres)
				{
					long valLen = BitConverter.ToUInt32(b, at + 16);
					int valOff = BitConverter.ToUInt16(b, at + 20);
					if (valOff + valLen > len) { f.Problem = "valeur d'attribut hors limites"; break; }
					int v = (int)valLen, p = at + valOff;
					if (type == 0x10 && v >= 16)
					{
						f.Created = FileTime(b, p);
						f.Modified = FileTime(b, p + 8);
					}
					else if (type == 0x30 && v >= 66)
					{
						int nl = b[p + 64], space = b[p + 65];
						if (66 + nl * 2 <= v)
						{
							// Win32 / Win32+DOS / POSIX outrank DOS 8.3.
							int rank = space == 2 ? 0 : 1;
							if (rank > nameRank || f.Name.Length == 0)
							{
								nameRank = rank;
								f.Name = Encoding.Unicode.GetString(b, p + 66, nl * 2);
								long par = BitConverter.ToInt64(b, p);
								f.ParentRecord = par & 0xFFFFFFFFFFFFL;
								f.ParentSequence = (int)((ulong)par >> 48);
								if (f.Size == 0 && !f.IsDirectory)
									f.Size = BitConverter.ToInt64(b, p + 48);
							}
						}
					}
					else if (type == 0x80 && nameLen == 0)
					{
						f.Resident = new byte[v];
						Buffer.BlockCopy(b, p, f.Resident, 0, v);
						f.Size = v;
					}
					else if (type == 0x20)
					{
						f.HasAttributeList = true;
						attrList = ParseAttributeList(b, p, v, record);
					}
				}
				else if (type == 0x80 && nameLen == 0)
				{
					// Real data. Prefer the sizes declared by the non-resident
					// header; the file-name attribute can carry stale sizes.
					long startVcn = BitConverter.ToInt64(b, at + 16);
					int runsOff = BitConverter.ToUInt16(b, at + 32);
					if (startVcn == 0)
					{
						f.Size = BitConverter.ToInt64(b, at + 48);
						f.InitSize = BitConverter.ToInt64(b, at + 56);
					}
					f.Compressed = (dataFlags & 1) != 0;
					f.Encrypted = (dataFlags & 0x4000) != 0;
					if (runsOff >= len || !DecodeRuns(b, at + runsOff, at + len, startVcn, f.Runs))
						f.Problem = "liste de fragments invalide";
				}
				at += len;
			}
			// The attribute list only locates attributes; the runs it points to are
			// merged from the extension records.
			if (attrList != null) LoadExtensions(f, attrList);
			// A file claiming more than the volume holds is never real — a corrupt
			// size must not pass into the export or the disk-capacity gate.
			if (f.Size < 0 || f.Size > TotalClusters * ClusterSize) { f.Problem = "taille incoherente"; f.Size = 0; }
			f.Runs.Sort(delegate (NtfsRun r1, NtfsRun r2) { return r1.Vcn.CompareTo(r2.Vcn); });
			return f;
		}

		// The attribute list (type 0x20) lists every attribute that did not fit in
		// the base record; the extension records it points to hold the rest.
		private List<long> ParseAttributeList(byte[] b, int v, int vlen, long self)
		{
			List<long> recs = new List<long>();
			int p = v;
			int end = v + vlen;
			const int max = 1024;
			for (int guard = 0; guard < max && p + 26 <= end; guard++)
			{
				uint type = BitConverter.ToUInt32(b, p);
				int len = BitConverter.ToUInt16(b, p + 4);
				if (len < 26 || p + len > end) break;
				long fileRef = BitConverter.ToInt64(b, p + 16) & 0xFFFFFFFFFFFFL;
				if (type == 0x80 && b[p + 6] == 0 && fileRef != self && !recs.Contains(fileRef)
					&& fileRef < RecordCount)
					recs.Add(fileRef);
				p += len;
			}
			return recs;
		}

		private void LoadExtensions(NtfsFile f, List<long> recs)
		{
			foreach (long r in recs)
			{
				byte[] b = ReadRecord(r);
				if (b == null) { f.Problem = "enregistrement d'extension illisible"; continue; }
				// An extension that went back to the disk pool may have been
				// reused by an unrelated file: its base reference gives it away.
				long baseRef = BitConverter.ToInt64(b, 32) & 0xFFFFFFFFFFFFL;
				if (baseRef != f.Record) { f.Problem = "enregistrement d'extension reutilise par un autre fichier"; continue; }
				int used = (int)Min(BitConverter.ToUInt32(b, 24), (uint)b.Length);
				int at = BitConverter.ToUInt16(b, 20);
				for (int guard = 0; guard < 256 && at + 16 <= used; guard++)
				{
					uint type = BitConverter.ToUInt32(b, at);
					if (type == 0xFFFFFFFF) break;
					int len = (int)BitConverter.ToUInt32(b, at + 4);
					if (len < 16 || (long)at + len > used) break;
					if (type == 0x80 && b[at + 8] != 0 && b[at + 9] == 0 && len >= 64)
					{
						long startVcn = BitConverter.ToInt64(b, at + 16);
						int runsOff = BitConverter.ToUInt16(b, at + 32);
						if (startVcn == 0) f.Size = BitConverter.ToInt64(b, at + 48);
						if (runsOff >= len || !DecodeRuns(b, at + runsOff, at + len, startVcn, f.Runs))
							f.Problem = "liste de fragments invalide (extension)";
					}
					at += len;
				}
			}
		}

		// Runs are relative and signed: a run leaving the volume must stop the
		// decoding instead of inventing an offset.
		private bool DecodeRuns(byte[] b, int p, int end, long startVcn, List<NtfsRun> runs)
		{
			long vcn = startVcn;
			long lcn = 0;
			for (int guard = 0; guard < 65536 && p < end; guard++)
			{
				byte header = b[p];
				if (header == 0) return true;
				int lenSize = header & 0xF, offSize = header >> 4;
				if (lenSize == 0 || lenSize > 8 || offSize > 8 || p + 1 + lenSize + offSize > end) return false;
				long count = 0;
				for (int i = 0; i < lenSize; i++) count |= (long)b[p + 1 + i] << (8 * i);
				if (count <= 0 || count > TotalClusters) return false;
				if (offSize == 0)
					runs.Add(new NtfsRun { Vcn = vcn, Lcn = -1, Clusters = count, Sparse = true });
				else
				{
					long off = 0;
					for (int i = 0; i < offSize; i++) off |= (long)b[p + 1 + lenSize + i] << (8 * i);
					// Sign extension.
					if ((b[p + lenSize + offSize] & 0x80) != 0 && offSize < 8)
						off -= 1L << (8 * offSize);
					lcn += off;
					if (lcn < 0 || lcn + count > TotalClusters) return false;
					runs.Add(new NtfsRun { Vcn = vcn, Lcn = lcn, Clusters = count });
				}
				vcn += count;
				p += 1 + lenSize + offSize;
			}
			return true;
		}
		private static DateTime FileTime(byte[] b, int o)
		{
			long ft = BitConverter.ToInt64(b, o);
			if (ft <= 0 || ft > DateTime.MaxValue.ToFileTimeUtc()) return DateTime.MinValue;
			try { return DateTime.FromFileTimeUtc(ft); }
			catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
		}

		private void LoadBitmap()
		{
			byte[] rec = ReadRecord(6);
			NtfsFile bm = rec == null ? null : ParseRecord(rec, 6);
			if (bm == null || bm.Problem.Length > 0 || bm.Size <= 0 || bm.Size > TotalClusters / 8 + 4096)
				return;
			byte[] map = new byte[bm.Size];
			if (bm.Resident != null)
			{
				Buffer.BlockCopy(bm.Resident, 0, map, 0, Min(map.Length, bm.Resident.Length));
				_bitmap = map;
				return;
			}
			long filled = 0;
			foreach (NtfsRun r in bm.Runs)
			{
				if (r.Sparse || r.Vcn != filled) return;
				filled += r.Clusters;
				long dst = r.Vcn * ClusterSize;
				if (dst >= map.Length) continue;
				int len = (int)Min(r.Clusters * ClusterSize, map.Length - dst);
				ReadResult rr = Source.Read(Offset + r.Lcn * ClusterSize, map, (int)dst, len);
				if (!rr.Complete) return;
			}
			if (filled * ClusterSize < map.Length) return;
			_bitmap = map;
		}

		public bool HasBitmap { get { return _bitmap != null; } }

		// How many of the file's clusters are marked allocated today — i.e. already
		// reassigned to other files. -1 when the bitmap cannot be trusted.
		public long ReallocatedClusters(NtfsFile f)
		{
			if (_bitmap == null) return -1;
			long reassigned = 0;
			foreach (NtfsRun r in f.Runs)
			{
				if (r.Sparse) continue;
				for (long c = r.Lcn; c < r.Lcn + r.Clusters; c++)
				{
					long bit = c >> 3;
					if (bit >= _bitmap.Length) return -1;
					if ((_bitmap[bit] & (1 << (int)(c & 7))) != 0) reassigned++;
				}
			}
			return reassigned;
		}

		public List<NtfsFile> Scan(Func<long, bool> progress)
		{
			List<NtfsFile> all = new List<NtfsFile>();
			for (long r = 0; r < RecordCount; r++)
			{
				if (progress != null && (r & 1023) == 0 && !progress(r)) break;
				byte[] rec = ReadRecord(r);
				if (rec == null) continue;
				NtfsFile f = ParseRecord(rec, r);
				if (f != null && f.Name.Length > 0) all.Add(f);
			}
			return all;
		}
	}

	// Full paths are rebuilt by walking the parent records up to the root; a
	// chain that does not reach it within the guard is treated as broken.
	public static class NtfsPaths
	{
		public const long RootRecord = 5;
		public static string Build(NtfsFile f, Dictionary<long, NtfsFile> byRecord, out bool viaDeletedFolder)
		{
			viaDeletedFolder = false;
			List<string> parts = new List<string> { f.Name };
			long cur = f.ParentRecord;
			int expectSeq = f.ParentSequence;
			for (int guard = 0; guard < 255; guard++)
			{
				if (cur == RootRecord)
				{
					parts.Reverse();
					return "\\" + String.Join("\\", parts.ToArray());
				}
				NtfsFile dir;
				if (!byRecord.TryGetValue(cur, out dir) || !dir.IsDirectory) return null;
				// A record re-used by a different folder means the chain is broken —
				// never attach such a file to the wrong path.
				if (dir.Sequence != expectSeq && !(dir.InUse == false && dir.Sequence == ((expectSeq + 1) & 0xFFFF))) return null;
				if (!dir.InUse) viaDeletedFolder = true;
				parts.Add(dir.Name);
				cur = dir.ParentRecord;
				expectSeq = dir.ParentSequence;
			}
			return null;
		}
	}

	public sealed class NtfsCandidate : FsCandidate
	{
		public NtfsFile File;
		public NtfsVolume Volume;
		public long ReallocatedClusters = -1;
		public override List<ContentSegment> Segments()
		{
			List<ContentSegment> s = new List<ContentSegment>();
			if (File.Resident != null)
			{
				s.Add(new ContentSegment { Inline = File.Resident, Length = File.Resident.Length });
				return s;
			}
			foreach (NtfsRun r in File.Runs)
				s.Add(r.Sparse ? new ContentSegment { Zero = true, Length = r.Clusters * Volume.ClusterSize }
					: new ContentSegment { SourceOffset = Volume.Offset + r.Lcn * Volume.ClusterSize, Length = r.Clusters * Volume.ClusterSize });
			// InitSize is the valid data length; above it the declared clusters may
			// still hold stale bytes from a previous owner.
			return SegmentMath.ZeroAfter(s, File.InitSize, File.Size);
		}
	}

	public static class NtfsRecovery
	{
		public static List<NtfsCandidate> Analyze(NtfsVolume vol, bool includeExisting, Func<long, bool> progress)
		{
			List<NtfsFile> all = vol.Scan(progress);
			Dictionary<long, NtfsFile> byRecord = new Dictionary<long, NtfsFile>();
			foreach (NtfsFile f in all) byRecord[f.Record] = f;
			List<NtfsCandidate> list = new List<NtfsCandidate>();
			foreach (NtfsFile f in all)
			{
				if (f.IsDirectory) continue;
				if (f.Record < 16) continue; // reserved system records
				if (f.InUse && !includeExisting) continue;
				NtfsCandidate c = new NtfsCandidate
				{
					File = f, Volume = vol, Deleted = !f.InUse, Name = f.Name,
					Size = f.Resident != null ? f.Resident.Length : f.Size,
					Created = f.Created, Modified = f.Modified, FileSystem = "NTFS"
				};
				RecoveredEntry e = c.Entry;
				e.Id = f.Record;
				e.FsVariant = "NTFS";
				bool viaDir;
				e.OriginalPath = NtfsPaths.Build(f, byRecord, out viaDir);
				e.Metadata = e.OriginalPath != null ? MetadataStatus.Proven : MetadataStatus.Orphan;
				e.Provenance = "Enregistrement MFT n° " + f.Record + (f.InUse ? " (en usage)" : " (supprime)")
					+ ", sequence " + f.Sequence + (viaDir ? ", via un dossier supprime" : "");
				if (e.OriginalPath == null)
					e.ValidationEvidence.Add("Dossier parent introuvable ou reutilise : fichier orphelin, nom conserve, chemin inconnu.");

				foreach (NtfsRun r in f.Runs)
					if (!r.Sparse) e.Extents.Add(new ByteRange(vol.Offset + r.Lcn * vol.ClusterSize, r.Clusters * vol.ClusterSize));

				if (f.Problem.Length > 0)
				{
					e.Content = ContentStatus.Unknown;
					e.ValidationEvidence.Add("Enregistrement incoherent : " + f.Problem + ".");
				}
				else if (f.Encrypted)
				{
					e.Content = ContentStatus.EncryptionRequired;
					e.ValidationEvidence.Add("Fichier chiffre (EFS) : dechiffrement requis, cle non disponible.");
				}
				else if (f.Compressed)
				{
					e.Content = ContentStatus.Unknown;
					e.ValidationEvidence.Add("Fichier compresse NTFS : decompression pas encore prise en charge, aucun contenu n'est exporte.");
				}
				else if (f.Resident != null)
				{
					e.Content = ContentStatus.Complete;
					e.ValidationEvidence.Add("Contenu stocke dans l'enregistrement MFT lui-meme (fichier resident).");
				}
				else if (f.Size == 0)
				{
					e.Content = ContentStatus.Complete;
					e.ValidationEvidence.Add("Fichier vide.");
				}
				else
				{
					long mapped = 0;
					foreach (NtfsRun r in f.Runs) mapped += r.Clusters * vol.ClusterSize;
					if (mapped < f.Size)
					{
						e.Content = ContentStatus.Partial;
						e.ValidationEvidence.Add("La liste des fragments ne couvre pas toute la taille du fichier.");
					}
					else if (!c.Deleted)
					{
						e.Content = ContentStatus.Complete;
						e.ValidationEvidence.Add("Fichier en usage : fragments appartenant au fichier.");
					}
					else
					{
						// The definitive test: were the clusters reallocated since?
						c.ReallocatedClusters = vol.ReallocatedClusters(f);
						if (c.ReallocatedClusters < 0)
						{
							e.Content = ContentStatus.Hypothesis;
							e.ValidationEvidence.Add("Carte d'allocation illisible : impossible de savoir si le contenu a ete reecrit.");
						}
						else if (c.ReallocatedClusters == 0)
						{
							e.Content = ContentStatus.Complete;
							e.ValidationEvidence.Add("Aucun cluster du fichier n'a ete reattribue depuis la suppression.");
						}
						else
						{
							e.Content = ContentStatus.Partial;
							e.ValidationEvidence.Add("" + c.ReallocatedClusters + " cluster(s) reutilise(s) par d'autres fichiers depuis la suppression : contenu probablement en partie ecrase.");
						}
					}
				}
				list.Add(c);
			}
			// Two deleted files can claim the same clusters: whatever is there now
			// most likely belongs to the newer one, so the older one is flagged.
			ResolveSharedClusters(list, vol);
			if (vol.Warning.Length > 0)
				foreach (NtfsCandidate _c in list) _c.Entry.ValidationEvidence.Add(vol.Warning);
			return list;
		}

		private static void ResolveSharedClusters(List<NtfsCandidate> list, NtfsVolume vol)
		{
			// Every non-sparse run of every deleted file, tagged with its owner and
			// sorted by starting cluster, so one sweep finds every overlapping pair.
			List<KeyValuePair<NtfsRun, NtfsCandidate>> all = new List<KeyValuePair<NtfsRun, NtfsCandidate>>();
			foreach (NtfsCandidate c in list)
			{
				if (!c.Deleted || c.File.Resident != null) continue;
				foreach (NtfsRun r in c.File.Runs)
					if (!r.Sparse) all.Add(new KeyValuePair<NtfsRun, NtfsCandidate>(r, c));
			}
			all.Sort(delegate (KeyValuePair<NtfsRun, NtfsCandidate> a, KeyValuePair<NtfsRun, NtfsCandidate> b)
			{ return a.Key.Lcn.CompareTo(b.Key.Lcn); });
			Dictionary<NtfsCandidate, NtfsCandidate> flagged = new Dictionary<NtfsCandidate, NtfsCandidate>();
			// Runs that end before the current one starts can no longer overlap
			// anything that follows, so they are dropped from the active set first.
			List<KeyValuePair<NtfsRun, NtfsCandidate>> active = new List<KeyValuePair<NtfsRun, NtfsCandidate>>();
			foreach (KeyValuePair<NtfsRun, NtfsCandidate> cur in all)
			{
				active.RemoveAll(delegate (KeyValuePair<NtfsRun, NtfsCandidate> a)
				{ return a.Key.Lcn + a.Key.Clusters <= cur.Key.Lcn; });
				foreach (KeyValuePair<NtfsRun, NtfsCandidate> a in active)
				{
					if (a.Value == cur.Value) continue;
					NtfsCandidate older = Newer(a.Value, cur.Value) ? cur.Value : a.Value;
					NtfsCandidate newer = ReferenceEquals(older, cur.Value) ? a.Value : cur.Value;
					if (flagged.ContainsKey(older)) continue;
					flagged[older] = newer;
				}
				active.Add(cur);
			}
			foreach (KeyValuePair<NtfsCandidate, NtfsCandidate> p in flagged)
			{
				RecoveredEntry e = p.Key.Entry;
				if (e.Content == ContentStatus.Complete || e.Content == ContentStatus.Hypothesis)
					e.Content = ContentStatus.Partial;
				e.ValidationEvidence.Add("Clusters reutilises ensuite par un fichier plus recent, lui aussi supprime (" + p.Value.File.Name + ") : contenu d'origine probablement ecrase.");
			}
		}

		private static bool Newer(NtfsCandidate a, NtfsCandidate b)
		{
			if (a.File.Modified != b.File.Modified) return a.File.Modified > b.File.Modified;
			return a.File.Lsn > b.File.Lsn;
		}

		public static RecoveryExporter.ExportResult Export(NtfsVolume vol, IList<NtfsCandidate> items, VerifiedDestination dest, string folder, Func<RecoveryExporter.ExportProgress, bool> progress)
		{
			List<FsCandidate> gen = new List<FsCandidate>();
			foreach (NtfsCandidate c in items) gen.Add(c);
			return RecoveryExporter.Export(vol.Source, gen, dest, folder, progress);
		}

		public static string SafeName(string name) { return RecoveryExporter.SafeName(name); }
	}
}

namespace DiskCloner.Recovery
{
	public sealed class PartitionProof
	{
		public string Text;
		public bool Ok;
		public PartitionProof(string text, bool ok) { Text = text; Ok = ok; }
	}
}
