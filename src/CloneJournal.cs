/*
 * Writes a disk clone to a destination device that may stall or disappear, and records enough
 * state for an interrupted clone to resume. ResilientWriter.Write splits each request into chunks
 * of the current block size. TryWrite retries each chunk three times with growing pauses, and
 * repeated failure quarters the block. At the smallest block, WaitForReturn polls the reopen
 * delegate until a new DiskIo appears or the deadline passes. CloneJournal names a journal per
 * source/target pair, fingerprints the copy plan, and saves and loads a ResumeInfo as key=value
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DiskCloner
{
    /// <summary>
    /// Semi de resistance a l'instabilite : au lieu d'echouer au premier "peripherique pas pret"
    /// (bus instable d'une cle en train d'ecrire sa partie systeme, cable defaillant), on
    /// reduit la taille des ecritures puis on attend le retablissement du disque : la copie
    /// reprend la ou elle etait, sans perdre ce qui est deja copie.
    /// </summary>
    internal sealed class ResilientWriter : IDisposable
    {
        /// <summary>
        /// Each failed round divides the block by 4, so going from 16 MiB down to 4 KiB takes six
        /// shrinks: 4 MiB, 1 MiB, 256 KiB, 64 KiB, 16 KiB, 4 KiB.
        /// </summary>
        public const int MaxBlock = 16 * 1024 * 1024;
        public const int MinBlock = 4 * 1024;
        private const int AttemptsPerSize = 3;
        /// <summary>
        /// After this many consecutive successful chunks the block doubles, so climbing back from 4
        /// KiB to 16 MiB needs 12 doublings of 24 chunks each.
        /// </summary>
        private const int GrowAfterSuccesses = 24;

        /// <summary>
        /// WaitForReturn replaces this handle with the reopened one and disposes the old one, so
        /// callers must read Io again after a Write rather than caching it.
        /// </summary>
        private DiskIo _io;
        /// <summary>
        /// When null, a failure at the minimum block throws immediately instead of waiting for the
        /// disk to come back.
        /// </summary>
        private readonly Func<DiskIo> _reopen;
        /// <summary>
        /// Total time WaitForReturn keeps polling; the timeout message divides it by 60 and
        /// truncates, so 90 seconds is reported as 1 minute.
        /// </summary>
        private readonly double _waitSeconds;

        private int _block = MaxBlock;
        private int _okStreak;
        /// <summary>
        /// Counts reconnections where the disk never actually went away; it is reset by any
        /// successful chunk and by a real absence.
        /// </summary>
        private int _sameSpotFailures;

        /// <summary>
        /// Pause between attempts is SleepMsBase times the attempt number (250 ms, then 500 ms),
        /// with no pause after the last attempt.
        /// </summary>
        public int SleepMsBase = 250;
        public int PollMs = 2000;
        /// <summary>Test hook : called before each attempt, can throw to simulate a failure.</summary>
        public Action<long, int> FaultInjector;
        /// <summary>Señale les états pour l'affichage (null = pas d'affichage).</summary>
        public Action<string> Note;
        /// <summary>
        /// Receives true when polling for the disk starts and false when it ends, including when
        /// the wait throws.
        /// </summary>
        public Action<bool> Waiting;

        public int ShrinkEvents;
        public int ReconnectEvents;

        public ResilientWriter(DiskIo io, Func<DiskIo> reopen, double waitSeconds)
        {
            _io = io;
            _reopen = reopen;
            _waitSeconds = waitSeconds;
        }

        public DiskIo Io { get { return _io; } }
        public int CurrentBlock { get { return _block; } }

        public void Flush() { _io.Flush(); }

        /// <summary>
        /// Block size and the success streak persist across calls, so a disk that struggled in one
        /// Write keeps small blocks in the next.
        /// </summary>
        public void Write(long offset, byte[] buf, int count, CancellationToken token)
        {
            int done = 0;
            Exception lastError = null;
            while (done < count)
            {
                token.ThrowIfCancellationRequested();
                // The last chunk is shorter when the remainder is smaller than the block, e.g. 20
                // MiB at 16 MiB blocks gives 16 MiB then 4 MiB.
                int chunk = Math.Min(_block, count - done);
                if (TryWrite(offset + done, buf, done, chunk, token, out lastError))
                {
                    done += chunk;
                    _sameSpotFailures = 0;
                    // The streak resets on each growth, so each doubling needs 24 fresh successes,
                    // and any failure also resets it.
                    if (++_okStreak >= GrowAfterSuccesses && _block < MaxBlock)
                    {
                        _block = Math.Min(MaxBlock, _block * 2);
                        _okStreak = 0;
                    }
                    continue;
                }
                _okStreak = 0;
                // Shrinking leaves done unchanged, so the same offset is retried with the smaller
                // chunk.
                if (_block > MinBlock)
                {
                    _block = Math.Max(MinBlock, _block / 4);
                    ShrinkEvents++;
                    if (Note != null) Note("Écriture difficile : blocs réduits à " + (_block >= 1024 * 1024 ? (_block / 1024 / 1024) + " Mo" : (_block / 1024) + " Ko") + ".");
                    continue;
                }
                // We are already on the smallest blocks: the device probably just went away.
                if (_reopen == null)
                    throw new IOException("Écriture impossible sur le disque de destination à la position " +
                        (offset + done) + " : " + (lastError == null ? "erreur inconnue" : lastError.Message), lastError);
                // On return the handle is new and the block is MinBlock; the loop retries the same
                // offset. Otherwise an IOException propagates.
                WaitForReturn(offset + done, lastError, token);
            }
        }

        /// <summary>
        /// Returns true on the first attempt that succeeds. Cancellation passes straight through,
        /// and any other exception is kept in error so the last one can be reported.
        /// </summary>
        private bool TryWrite(long offset, byte[] buf, int index, int count, CancellationToken token, out Exception error)
        {
            error = null;
            for (int attempt = 1; attempt <= AttemptsPerSize; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (FaultInjector != null) FaultInjector(offset, count);
                    _io.Write(offset, buf, index, count);
                    return true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    error = ex;
                    if (attempt < AttemptsPerSize) Thread.Sleep(SleepMsBase * attempt);
                }
            }
            return false;
        }

        /// <summary>The destination disk has left: wait for its handle to come back
        /// (same device) or get reopened (the OS gave it a new name), then resume.</summary>
        private void WaitForReturn(long at, Exception last, CancellationToken token)
        {
            // The deadline is fixed once per wait, so time spent polling counts even if reopen
            // calls are slow.
            DateTime deadline = DateTime.UtcNow.AddSeconds(_waitSeconds);
            bool sawAbsence = false;
            DiskIo fresh = null;
            if (Waiting != null) Waiting(true);
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // Any exception from the reopen delegate is treated the same as the disk being
                    // absent.
                    try { fresh = _reopen(); } catch { fresh = null; }
                    // If the very first reopen succeeds, sawAbsence stays false: the device
                    // answered again without ever going missing.
                    if (fresh != null) break;
                    sawAbsence = true;
                    double remaining = (deadline - DateTime.UtcNow).TotalSeconds;
                    if (remaining <= 0)
                        throw new IOException("Le disque de destination n'est pas revenu dans les " +
                            (int)(_waitSeconds / 60) + " minutes : la copie est interrompue (elle pourra être reprise).", last);
                    // Minutes are rounded up, so 61 seconds left is shown as 2 min.
                    if (Note != null) Note("Le disque de destination ne répond plus : attente de son retour (encore " + (int)Math.Ceiling(remaining / 60) + " min)… Rebranchez-le ou changez de port.");
                    SleepCancellable(PollMs, token);
                }
            }
            finally
            {
                if (Waiting != null) Waiting(false);
            }

            // Errors from disposing the dead handle are ignored because that handle is being
            // abandoned anyway.
            try { _io.Dispose(); } catch { }
            _io = fresh;
            ReconnectEvents++;
            if (Note != null) Note(sawAbsence ? "Disque de destination retrouvé : la copie reprend." : "Disque rouvert : nouvel essai.");

            // A disk that comes back healthy but fails at the very same spot twice in a row
            // is a bad area: retrying forever would hang, so we stop and report it.
            if (!sawAbsence)
            {
                // A second reconnection without an absence and with no successful chunk in between
                // means the same offset keeps failing on a responsive disk, so the copy stops
                // here.
                if (++_sameSpotFailures >= 2)
                    throw new IOException("Écriture impossible à la position " + at +
                        " du disque de destination (zone défectueuse ?) : " + (last == null ? "" : last.Message), last);
            }
            else _sameSpotFailures = 0;

            // Restarting at 4 KiB means growth back to full size happens only through the success
            // streak in Write.
            _block = MinBlock; // let it progress in small steps, then grow again
        }

        /// <summary>
        /// Sleeps in slices of at most 100 ms so cancellation is noticed quickly; 2000 ms becomes
        /// 20 slices.
        /// </summary>
        private static void SleepCancellable(int ms, CancellationToken token)
        {
            for (int waited = 0; waited < ms; waited += 100)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(Math.Min(100, ms - waited));
            }
        }

        /// <summary>
        /// Disposes whatever handle is current, which may be a reopened one rather than the one
        /// passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            if (_io != null) _io.Dispose();
        }
    }

    /// <summary>
    /// Etat de reprise d'une clonage interrompu (coupure complete de l'alimentation,
    /// disque tire). On ne reprend que si le couple source/destination et le plan
    /// de copie correspondent exactement : sinon on repart a zero.
    /// </summary>
    public sealed class ResumeInfo
    {
        /// <summary>
        /// Path is the journal file that Save writes to; Load sets it from its argument.
        /// </summary>
        public string Path = "";
        public string SourceId = "";
        public string TargetId = "";
        public string PlanFingerprint = "";
        public long PlannedBytes;
        public long CopiedBytes;
        public DateTime SavedUtc;
        public List<BadRegion> BadRegions = new List<BadRegion>();
        /// <summary>
        /// Clamped to 0..100 and 0 when nothing is planned; 3 GB copied of 12 GB planned gives 25.
        /// </summary>
        public int Percent
        {
            get { return PlannedBytes > 0 ? (int)Math.Min(100, CopiedBytes * 100 / PlannedBytes) : 0; }
        }
    }

    public static class CloneJournal
    {
        /// <summary>Repertoire machine (CommonApplicationData, ecrivable en WinPE et en service).</summary>
        public static string DefaultDir
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return System.IO.Path.Combine(common, "DiskClonerES", "reprise");
            }
        }

        /// <summary>
        /// Hashes source and target ids joined by a newline, with null treated as empty. Only the
        /// first 8 bytes are kept, giving 16 hex characters. Swapping source and target yields a
        /// different key.
        /// </summary>
        public static string KeyFor(string sourceId, string targetId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes((sourceId ?? "") + "\n" + (targetId ?? "")));
                return BitConverter.ToString(h, 0, 8).Replace("-", "");
            }
        }

        public static string PathFor(string dir, string sourceId, string targetId)
        {
            // Each source/target pair therefore has one journal file, clone-<16 hex>.txt, in the
            // given directory.
            return System.IO.Path.Combine(dir, "clone-" + KeyFor(sourceId, targetId) + ".txt");
        }

        /// <summary>Empreinte du plan de copie : s'il change (options, geometrie), on ne reprend pas.</summary>
        public static string Fingerprint(CopyPlan plan, long totalBytes)
        {
            // The serialized form covers the total size, the planned bytes, the extent count and
            // every extent's offset, length and device. Reordering or resizing any extent changes
            // the 24-hex-character result.
            StringBuilder sb = new StringBuilder();
            sb.Append(totalBytes).Append('|').Append(plan.PlannedBytes).Append('|').Append(plan.Extents.Count).Append('|');
            foreach (Extent e in plan.Extents) sb.Append(e.Offset).Append(':').Append(e.Length).Append(':').Append(e.Device ?? "").Append(';');
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())), 0, 12).Replace("-", "");
        }

        /// <summary>
        /// The time line is the moment of saving, not r.SavedUtc. Bad regions are written one per
        /// line as offset:length.
        /// </summary>
        public static void Save(ResumeInfo r)
        {
            string dir = System.IO.Path.GetDirectoryName(r.Path);
            Directory.CreateDirectory(dir);
            StringBuilder sb = new StringBuilder();
            sb.Append("v=1\r\nsrc=").Append(r.SourceId).Append("\r\ndst=").Append(r.TargetId)
              .Append("\r\nplan=").Append(r.PlanFingerprint).Append("\r\ntotal=").Append(r.PlannedBytes)
              .Append("\r\ncopied=").Append(r.CopiedBytes)
              .Append("\r\ntime=").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\r\n");
            foreach (BadRegion b in r.BadRegions)
                sb.Append("bad=").Append(b.Offset).Append(':').Append(b.Length).Append("\r\n");
            // Writing to a temporary file first means the journal path never holds a half-written
            // file. A crash between delete and move leaves only the .tmp file, and Load then
            // returns null.
            string tmp = r.Path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(r.Path)) File.Delete(r.Path);
            File.Move(tmp, r.Path);
        }

        /// <summary>
        /// Returns null when the file is missing, when any number fails to parse (caught below), or
        /// when the content fails the checks at the end.
        /// </summary>
        public static ResumeInfo Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                ResumeInfo r = new ResumeInfo { Path = path };
                int fields = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped. Only the first '='
                    // splits, and the value is trimmed but the key is not.
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq), v = line.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // The version line counts toward the required fields only when it is
                        // exactly 1.
                        case "v": if (v == "1") fields++; break;
                        case "src": r.SourceId = v; fields++; break;
                        case "dst": r.TargetId = v; fields++; break;
                        case "plan": r.PlanFingerprint = v; fields++; break;
                        case "total": r.PlannedBytes = long.Parse(v, CultureInfo.InvariantCulture); fields++; break;
                        case "copied": r.CopiedBytes = long.Parse(v, CultureInfo.InvariantCulture); fields++; break;
                        case "time":
                            DateTime t;
                            // An unparsable time is ignored and leaves SavedUtc at its default;
                            // time is not one of the counted fields.
                            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                                r.SavedUtc = t.ToUniversalTime();
                            break;
                        case "bad":
                            string[] p = v.Split(':');
                            // A bad line with other than two parts is skipped, but non-numeric
                            // parts throw and make the whole load return null.
                            if (p.Length == 2)
                                r.BadRegions.Add(new BadRegion { Offset = long.Parse(p[0], CultureInfo.InvariantCulture), Length = long.Parse(p[1], CultureInfo.InvariantCulture) });
                            break;
                    }
                }
                // Requires six counted fields, which the six counted keys meet when each appears
                // once. A journal is also rejected when nothing was copied or when more was copied
                // than planned.
                if (fields < 6 || r.CopiedBytes <= 0 || r.CopiedBytes > r.PlannedBytes) return null;
                return r;
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors while deleting are swallowed, so a journal that cannot be removed is left in
        /// place silently.
        /// </summary>
        public static void Delete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
