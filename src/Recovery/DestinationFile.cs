using System;
using System.IO;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Ecriture de sortie sous racine verifiee. Jamais d'ecrasement silencieux :
    /// CreateNew echoue si le fichier existe. WriteTextAtomic remplace une carte
    /// de sauvetage via un .tmp + File.Replace.
    /// </summary>
    public sealed class DestinationFile : IDisposable
    {
        private readonly FileStream _fs;
        public readonly string FullPath;

        private DestinationFile(FileStream fs, string path)
        {
            _fs = fs;
            FullPath = path;
        }

        /// <summary>Ouvre ou recree l'image de sauvetage sous racine verifiee.
        /// Non-reprise : CreateNew (jamais d'ecrasement silencieux).
        /// Reprise : ouvre l'existante SANS tronquer et verifie sa longueur ;
        /// si le fichier manque ou est plus court que length, refuse net au
        /// lieu de laisser une FileNotFoundException anglaise remonter a l'operateur.</summary>
        public static DestinationFile OpenImage(VerifiedDestination dest, string relative,
            long length, bool resume)
        {
            if (dest == null) throw new ArgumentNullException("dest");
            string full = dest.Resolve(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));

            if (resume)
            {
                if (!File.Exists(full))
                    throw new InvalidOperationException(
                        "Reprise impossible : l'image « " + relative + " » n'existe plus a cote de sa carte "
                        + "de sauvetage. Supprimez la carte (.carte.txt) pour recommencer de zero, ou "
                        + "choisissez un autre nom.");
                // Resume opens without truncating, so bytes already rescued stay. A longer file is
                // accepted; only a shorter one is refused.
                var fs = new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.Read,
                    65536, FileOptions.RandomAccess);
                if (fs.Length < length)
                {
                    // The length is read before Dispose because a closed stream can no longer
                    // report it.
                    long onDisk = fs.Length;
                    fs.Dispose();
                    throw new InvalidOperationException(
                        "Reprise impossible : l'image est plus petite que prevu (" + onDisk.ToString("N0")
                        + " octets au lieu de " + length.ToString("N0") + ") : copie interrompue ou fichier "
                        + "tronque. Supprimez l'image et sa carte pour recommencer de zero.");
                }
                return new DestinationFile(fs, full);
            }

            // Checked first to give the operator a readable message. CreateNew still fails if the
            // file appears in between.
            if (File.Exists(full))
                throw new InvalidOperationException(
                    "Le fichier « " + relative + " » existe deja : il ne sera jamais ecrase. "
                    + "Choisissez un autre nom.");
            var full_ = new FileStream(full, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read,
                65536, FileOptions.RandomAccess);
            try
            {
                // Reserving the full length up front lets WriteAt place a block at any offset, and
                // WriteAt rejects anything past this length.
                full_.SetLength(length);
            }
            catch (IOException e)
            {
                string path = full;
                full_.Dispose();
                // Ne pas laisser une image tronquee derriere : on la supprime avant de remonter.
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw new InvalidOperationException(
                    "Impossible de reserver " + length.ToString("N0") + " octets pour l'image "
                    + "(disque plein, ou systeme de fichiers FAT32 limite a 4 Go par fichier) : " + e.Message);
            }
            return new DestinationFile(full_, full);
        }

        public static DestinationFile CreateNew(VerifiedDestination dest, string relative)
        {
            if (dest == null) throw new ArgumentNullException("dest");
            string full = dest.Resolve(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // SequentialScan here, unlike the image, because these files are filled front to back
            // through Append.
            var fs = new FileStream(full, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read,
                65536, FileOptions.SequentialScan);
            return new DestinationFile(fs, full);
        }

        /// <summary>Efface une sortie partielle sous racine verifiee.</summary>
        public static void DiscardPartial(VerifiedDestination dest, string relative)
        {
            try { File.Delete(dest.Resolve(relative)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }

        public static bool Exists(VerifiedDestination dest, string relative)
        {
            return File.Exists(dest.Resolve(relative));
        }

        /// <summary>Ajoute des octets a la FIN du fichier.</summary>
        public void Append(byte[] buffer, int bufferOffset, int count)
        {
            // Seeks to the end on every call because WriteAt and ReadAt move the shared stream
            // position.
            _fs.Seek(0, SeekOrigin.End);
            _fs.Write(buffer, bufferOffset, count);
        }

        /// <summary>Fixe la date de creation et/ou de derniere modification d'un
        /// fichier ecrit sous racine verifiee. Un echec (dossier en lecture seule
        /// ou chemin trop exotique) est avale : les octets recuperes
        /// restent la chose importante, la date n'en est que le cosmetique.</summary>
        public void SetTimes(DateTime createdUtc, DateTime modifiedUtc)
        {
            // Flush first, so that buffered bytes written after setting the time do not change the
            // last-write time again.
            _fs.Flush();
            try
            {
                // DateTime.MinValue means unknown, and that time is left as the system set it.
                if (createdUtc > DateTime.MinValue) File.SetCreationTimeUtc(FullPath, createdUtc);
                if (modifiedUtc > DateTime.MinValue) File.SetLastWriteTimeUtc(FullPath, modifiedUtc);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }

        public long Length { get { return _fs.Length; } }

        public void WriteAt(long offset, byte[] buffer, int bufferOffset, int count)
        {
            // Writes never grow the file: offset + count must stay within the current length.
            if (offset < 0 || offset + count > _fs.Length)
                throw new ArgumentOutOfRangeException("offset");
            _fs.Seek(offset, SeekOrigin.Begin);
            _fs.Write(buffer, bufferOffset, count);
        }

        public int ReadAt(long offset, byte[] buffer, int bufferOffset, int count)
        {
            _fs.Seek(offset, SeekOrigin.Begin);
            int done = 0;
            // Loops because Read may return fewer bytes than asked. A count below the requested
            // one means end of file.
            while (done < count)
            {
                int n = _fs.Read(buffer, bufferOffset + done, count - done);
                if (n <= 0) break;
                done += n;
            }
            return done;
        }

        public void FlushToDisk()
        {
            // Flush(true) goes through the OS cache to the device, not just out of the stream
            // buffer.
            _fs.Flush(true);
        }

        public void Dispose()
        {
            _fs.Dispose();
        }

        /// <summary>Ecriture atomique d'une carte (UTF-8, un .tmp puis Move/Replace).</summary>
        public static void WriteTextAtomic(VerifiedDestination dest, string relative, string text)
        {
            string full = dest.Resolve(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // The random suffix keeps a second writer or a leftover temp file from making
            // CreateNew collide.
            string tmp = full + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                fs.Write(data, 0, data.Length);
                // The data reaches the disk before the swap, so a crash leaves either the old map
                // or the complete new one.
                fs.Flush(true);
            }
            int attempt = 1;
            for (;;)
            {
                try
                {
                    // File.Replace needs an existing target and File.Move fails on one, hence the
                    // split.
                    if (File.Exists(full)) File.Replace(tmp, full, null);
                    else File.Move(tmp, full);
                    break;
                }
                catch (IOException)
                {
                    // Up to five tries, waiting 200, 400, 600 and 800 ms between them. After the
                    // last failure the temp file is removed and the IOException is rethrown.
                    if (attempt >= 5) { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
                    System.Threading.Thread.Sleep(200 * attempt);
                }
                attempt++;
            }
        }

        /// <summary>Lecture texte d'un fichier de la destination verifiee, null s'il
        /// n'existe pas.</summary>
        public static string ReadText(VerifiedDestination dest, string relative)
        {
            string full = dest.Resolve(relative);
            // A missing file gives null, not an empty string.
            if (!File.Exists(full)) return null;
            return File.ReadAllText(full, Encoding.UTF8);
        }
    }
}
