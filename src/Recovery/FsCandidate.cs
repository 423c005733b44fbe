using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Fichier retrouve sur un systeme de fichiers (NTFS, FAT, exFAT, ext) ou par son contenu :
    /// nom, taille, dates, fiche de recuperation et plan de son contenu sur la source.
    /// </summary>
    public class FsCandidate
    {
        public string Name = "";
        public long Size;
        public bool Deleted;
        public string FileSystem = "";
        public DateTime Created = DateTime.MinValue;
        public DateTime Modified = DateTime.MinValue;
        /// <summary>Dossier d'export quand le chemin d'origine est inconnu (fichiers trouves par contenu).</summary>
        public string ExportFolderHint;
        /// <summary>Famille du fichier (JPEG, PNG, ZIP...).</summary>
        public string Kind;
        public readonly RecoveredEntry Entry;

        public FsCandidate() { Entry = new RecoveredEntry(); }

        /// <summary>Un contenu a ete localise : il peut etre exporte (meme partiel ou non verifie).</summary>
        public bool Exportable
        {
            get
            {
                return Size >= 0 && (Entry.Content == ContentStatus.Complete || Entry.Content == ContentStatus.Partial
                                     || Entry.Content == ContentStatus.Hypothesis);
            }
        }

        /// <summary>Plan du contenu, dans l'ordre du fichier.</summary>
        public virtual List<ContentSegment> Segments()
        {
            var s = new List<ContentSegment>();
            foreach (ByteRange r in Entry.Extents) s.Add(new ContentSegment { SourceOffset = r.Offset, Length = r.Length });
            return s;
        }
    }

    /// <summary>Fichier trouve par son contenu : un seul morceau contigu sur la source.</summary>
    public sealed class CarvedCandidate : FsCandidate
    {
        public long Offset;
        public long Length;
    }

    /// <summary>Avancement de la recherche par contenu.</summary>
    public sealed class CarvingProgress
    {
        public long Total;
        public long Scanned;
        public int Found;
        /// <summary>Octets que la source n'a pas pu lire.</summary>
        public long UnreadBytes;
        /// <summary>Nombre de fichiers trouves par famille.</summary>
        public Dictionary<string, int> ByKind;
        /// <summary>Raison de l'arret force (support qui ne repond plus), sinon null.</summary>
        public string Aborted;
        public string LastName;
        public string LastKind;
        public long LastSize;
    }
}
