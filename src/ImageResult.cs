using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DiskCloner {
    // Maps a logical (volume-relative) byte position to a position on the
    // physical disk, walking the volume's extents in order. The extent list
    // of a filesystem is sorted by logical offset, so successive calls can
    // start the walk where the previous one stopped instead of restarting
    // from the beginning for every read or write.
    internal sealed class ExtentMapper {
        private readonly List<Extent> _extents;
        private int _idx;
        private long _idxLogicalStart;

        public ExtentMapper(List<Extent> extents) { _extents = extents; }

        public long TotalLogicalBytes {
            get { long t = 0; foreach (Extent e in _extents) t += e.Length; return t; }
        }

        public bool TryMap(long logicalPos, int desiredLen, out long diskOffset, out int len) {
            while (_idx < _extents.Count && logicalPos >= _idxLogicalStart + _extents[_idx].Length) {
                _idxLogicalStart += _extents[_idx].Length;
                _idx++;
            }
            if (_idx >= _extents.Count || desiredLen <= 0) { diskOffset = 0; len = 0; return false; }
            long intra = logicalPos - _idxLogicalStart;
            diskOffset = _extents[_idx].Offset + intra;
            len = (int)Math.Min((long)desiredLen, _extents[_idx].Length - intra);
            return true;
        }
    }

    public sealed class ImageResult {
        public bool Success;
        public bool Cancelled;
        public bool SmartUsed;
        public long BadSectorBytes;
        public List<BadRegion> BadRegions = new List<BadRegion>();
        public long DiskBytes;
        public long PlannedBytes;     // everything that was supposed to be copied
        public long SkippedBytes;     // supposed to be copied but never landed on the image
        public bool Verified;         // post-capture check of the written regions
        public int VerifiedRegions;
        public bool GptAdapted;       // boot-disk metadata was rewritten for a new disk
        public bool IdentityRegenerated; // identity.json carries the post-touch snapshot
        public IdentityResult Identity;
        public bool IsPartitionImage;
        public double ElapsedSeconds;
        public double AverageMBs;
        public string PlanNote = "";
        public string GptNote = "";
        public string IdentityNote = "";
        public string LayoutNote = "";
        public string ErrorMessage = "";
        // Déploiement d'une image Windows (WIM) : édition appliquée et environnement de récupération.
        public int EditionApplied;               // index de l'édition appliquée, 0 = aucune
        public bool EditionAppliedApplicable;    // l'image se déploie par édition (WIM)
        public bool EditionNeedsArch;            // démarrage à écrire pour l'architecture du Windows déployé
        public string RecoveryError;             // null = récupération inscrite ou non demandée
        public bool RecoveryClaimed;             // environnement de récupération inscrit
    }

    public sealed class ImageInfo {
        public long DiskBytes;
        public long DataBytes;
        public int SectorSize;
        public DateTime CapturedOn;
        public bool IsPartitionImage;
        public long PartitionOffset;
        public long PartitionLength;
        public long MinTargetBytes;
        public string Style = "";
        public bool IsCompact;
        public string SourceName = "";
    }
}
