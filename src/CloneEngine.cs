#pragma warning disable CS0618

/*
 * CloneEngine.cs — Moteur de clonage physique disque a disque.
 *
 * Copie le disque source vers le disque destination selon un plan de zones (copie intelligente
 * ou copie complete). Pipeline a deux threads : un thread de lecture lit le disque source pendant
 * que l'appelant ecrit. Les chunks de 16 Mo sont recycles en boucle, donc rien n'est alloue
 * pendant la copie.
 *
 * Robustesse :
 *   - lectures tolerantes aux zones illisibles (consignees dans le rapport) ;
 *   - ecriture confiee a un ecrivain resilient, capable de rouvrir la cible ;
 *   - echec d'ecriture tolere seulement dans les derniers 4 Mo ;
 *   - point de reprise enregistre tous les 128 Mo copies ;
 *   - en fin de copie la destination est relue sur des zones reparties sur tout le disque
 *     (jusqu'a 48 chunks echantillonnes) et comparee aux donnees envoyees.
 */

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    /// <summary>Une zone du disque a copier, prise sur un disque precis.</summary>
    public sealed class Extent
    {
        /// <summary>
        /// With Device null, this is both the source offset read and the target offset written.
        /// </summary>
        public long Offset;

        /// <summary>Taille de la zone en octets.</summary>
        public long Length;

        /// <summary>
        /// Disque physique ou lire. NULL = le disque source (lecture normale).
        /// Renseigne = un autre disque, lu par un autre handle.
        /// </summary>
        public string Device;

        /// <summary>Offset a lire dans le disque indique par Device.</summary>
        public long DeviceOffset;

        public bool FromSourceDisk;
    }

    public static class CloneEngine
    {
        /// <summary>Taille des chunks lus d'un coup (16 Mo).</summary>
        private const int ChunkSize = 16 * 1024 * 1024;

        /// <summary>Nombre de chunks en circulation entre le lecteur et l'ecrivain : ~96 Mo.</summary>
        private const int PipelineDepth = 6;

        /// <summary>Nombre de tentatives en cas d'echec ponctuel, avant d'abandonner.</summary>
        private const int MaxRetries = 6;

        /// <summary>Zone finale dans laquelle un echec d'ecriture est tolere (4 Mo).</summary>
        private const long TailToleranceBytes = 4L * 1024 * 1024;

        /// <summary>Recul de reprise derriere le dernier octet enregistre.</summary>
        private const long ResumeOverlapBytes = 64L * 1024 * 1024;

        /// <summary>Frequence des points de reprise : un tous les 128 Mo copies.</summary>
        private const long JournalEveryBytes = 128L * 1024 * 1024;

        /// <summary>Nombre de chunks relus en fin de copie.</summary>
        private const int VerifyChunkTarget = 48;

        /// <summary>Taille d'une zone relue en fin de copie : 1 Mo.</summary>
        private const int VerifyRegionSize = 1024 * 1024;

        /// <summary>
        /// Resume points, sample windows and resume checks are all multiples of 4096 bytes.
        /// </summary>
        private const int Align = 4096;

        public static Task<CloneResult> CloneAsync(DiskInfo source, DiskInfo target, bool smart,
            CloneProgressState state, CancellationToken token)
        {
            return CloneAsync(source, target, smart, state, token, null);
        }

        public static Task<CloneResult> CloneAsync(DiskInfo source, DiskInfo target, bool smart,
            CloneProgressState state, CancellationToken token, ShrinkPlan shrink)
        {
            // The whole clone runs on a pool thread, and CloneCore blocks inside it.
            return Task.Run(() =>
            {
                ulong total = source.Size;
                bool live = source.IsProtected;
                Func<CopyPlan> planner = (smart && !source.IsOffline)
                    ? (Func<CopyPlan>)(() =>
                    {
                        // Analyses of live system disks are serialised by LiveSnapshotGate, even
                        // across concurrent clones.
                        if (!live) return SmartPlanner.Build(source.Number, (long)total, live);
                        // Disque systeme en ligne : une seule analyse a la fois.
                        lock (LiveSnapshotGate) return SmartPlanner.Build(source.Number, (long)total, live);
                    })
                    : null;
                // Cible plus petite sans plan de reduction : on verifie que les partitions y tiennent.
                if ((long)target.Size < (long)total && shrink == null)
                {
                    try
                    {
                        DiskLayout srcLayout = DiskLayout.ReadFromDisk(source.Number, (long)total, (int)source.LogicalSectorSize);
                        string fit = srcLayout.FitMessage((long)target.Size);
                        if (fit.Length > 0)
                            return new CloneResult { Success = false, ErrorMessage = fit };
                    }
                    catch (Exception ex)
                    {
                        return new CloneResult { Success = false, ErrorMessage = "Impossible de lire la table de partitions du disque source : " + ex.Message };
                    }
                }
                string srcDev = "\\\\.\\PhysicalDrive" + source.Number;
                // Un plan de reduction adapte le plan de copie a la cible.
                Action<CopyPlan> adapt = shrink == null ? null
                    : (Action<CopyPlan>)(p => ShrinkClone.AdaptCopyPlan(p, shrink, srcDev));
                CloneOptions opt = BuildOptions(source, target, live, state);
                // L'attente de reconnexion n'est possible que si la cible peut etre rouverte.
                if (state != null) state.CanWait = opt.ReopenTarget != null;
                return RunWithFallback(srcDev, "\\\\.\\PhysicalDrive" + target.Number,
                    planner, "", (long)total, (long)target.Size, (int)source.LogicalSectorSize, state, token, adapt, opt);
            });
        }

        // ==================================================================================
        // Point de reprise. Identite = taille exacte du disque + modele + N de serie.
        // ==================================================================================

        internal static string DiskIdentityText(DiskInfo d)
        {
            // Format: size|model|trimmed serial. A missing model or serial becomes empty. The same
            // text names the checkpoint file and must match on resume.
            return d.Size + "|" + (d.FriendlyName ?? "") + "|" + (d.SerialNumber ?? "").Trim();
        }

        /// <summary>
        /// Meme disque physique ? Taille et modele doivent etre identiques ; un N de serie present
        /// des deux cotes doit etre identique aussi. Un N de serie absent d'un cote est accepte.
        /// </summary>
        internal static bool SameTargetDisk(DiskInfo expected, DiskInfo now)
        {
            if (expected == null || now == null) return false;
            if (expected.Size != now.Size) return false;
            if ((expected.FriendlyName ?? "") != (now.FriendlyName ?? "")) return false;
            string s1 = (expected.SerialNumber ?? "").Trim();
            string s2 = (now.SerialNumber ?? "").Trim();
            // The serial number is compared case-insensitively, and only when both sides have one.
            // The model name must match exactly, case included.
            if (s1.Length > 0 && s2.Length > 0 &&
                !string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        internal static CloneOptions BuildOptions(DiskInfo source, DiskInfo target, bool live, CloneProgressState state)
        {
            CloneOptions opt = new CloneOptions();
            opt.SourceId = DiskIdentityText(source);
            opt.TargetId = DiskIdentityText(target);
            // A live source gets no journal directory, so no checkpoint is written for it.
            opt.JournalDir = live ? null : CloneJournal.DefaultDir;
            opt.Resume = state != null && state.ResumeRequested;
            string dstPath = "\\\\.\\PhysicalDrive" + target.Number;
            uint number = target.Number;
            // The target is reopened only if a disk with the same number is still present and
            // SameTargetDisk accepts it. A null result means the writer cannot reconnect.
            opt.ReopenTarget = () =>
            {
                DiskInfo now = null;
                foreach (DiskInfo d in DiskService.GetDisks())
                    if (d.Number == number) now = d;
                // Disque absent ou different : on ne recopie PAS dessus.
                if (now == null || !SameTargetDisk(target, now)) return null;
                // La cible est remise hors ligne avant d'etre rouverte en ecriture.
                try { DiskService.SetOffline(number, true); } catch { }
                return DiskIo.Open(dstPath, false, true);
            };
            return opt;
        }

        /// <summary>
        /// Point de reprise exploitable pour cette paire de disques ? Verification seule, sans
        /// rien toucher ; CloneCore refait le controle decisif au moment du lancement.
        /// </summary>
        public static ResumeInfo FindResume(DiskInfo source, DiskInfo target)
        {
            if (source == null || target == null || source.IsProtected) return null;
            ResumeInfo saved = CloneJournal.Load(CloneJournal.PathFor(
                CloneJournal.DefaultDir, DiskIdentityText(source), DiskIdentityText(target)));
            // A checkpoint is offered only if both disk identities still match and it is at most
            // 14 days old. A protected source never gets one.
            return saved != null && saved.SourceId == DiskIdentityText(source)
                && saved.TargetId == DiskIdentityText(target)
                && (DateTime.UtcNow - saved.SavedUtc) <= TimeSpan.FromDays(14) ? saved : null;
        }

        /// <summary>
        /// Apres un clonage reussi : la derniere image ISO du cache de l'application
        /// (%ProgramData%\DiskClonerES\cache) est recopiee dans le dossier SysMaestro
        /// (%ProgramData%\SysMaestro\iso), sauf si elle y est deja. Rend "" (copie faite, ou aucune
        /// ISO en cache) ou la note a ajouter au compte rendu ; localIso = la copie locale.
        /// </summary>
        public static string CloneCacheIsoToSysMaestro(CloneProgressState state, out string localIso)
        {
            localIso = "";
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string cacheDir = Path.Combine(common, "DiskClonerES", "cache");
            try
            {
                if (!Directory.Exists(cacheDir)) return "";
                FileInfo newest = null;
                foreach (FileInfo f in new DirectoryInfo(cacheDir).GetFiles("*.iso"))
                    if (newest == null || f.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = f;
                if (newest == null) return "";
                string destDir = Path.Combine(common, "SysMaestro", "iso");
                Directory.CreateDirectory(destDir);
                string dest = Path.Combine(destDir, newest.Name);
                // A file with the same name and length in the destination is taken as already
                // copied.
                if (!File.Exists(dest) || new FileInfo(dest).Length != newest.Length)
                {
                    state.Note = "Copie de l'image ISO " + newest.Name + "...";
                    File.Copy(newest.FullName, dest, true);
                }
                localIso = dest;
                return "";
            }
            catch (Exception ex)
            {
                // The message starts with two line breaks so it can be appended to the report as
                // is.
                return "\n\n⚠ L'image ISO en cache n'a pas pu être recopiée dans SysMaestro : " + ex.Message;
            }
            finally
            {
                // state must not be null: the note is cleared on every exit, including after a
                // failure.
                state.Note = "";
            }
        }

        /// <summary>Plan de copie, copie, puis secours en copie complete si la copie intelligente echoue.</summary>
        internal static CloneResult RunWithFallback(string srcPath, string dstPath, Func<CopyPlan> smartPlan,
            string unavailableNote, long total, long targetBytes, int sectorSize, CloneProgressState state,
            CancellationToken token, Action<CopyPlan> adapt = null, CloneOptions opt = null)
        {
            CopyPlan plan = null;
            try
            {
                state.Phase = "plan";
                if (smartPlan != null)
                {
                    // Any exception from the smart analysis falls back to a full copy with an
                    // explanatory note.
                    try { plan = smartPlan(); }
                    catch (Exception) { plan = null; /* analyse impossible : copie complete */ }
                }
                if (plan == null)
                {
                    plan = CopyPlan.Full(total, smartPlan == null ? (unavailableNote ?? "") : "Copie complète (analyse du disque impossible).");
                }
                // Un plan de reduction fournit la plage exacte ; sinon le plan est ecrete a la taille de la cible.
                if (adapt != null) adapt(plan);
                else if (targetBytes < total) plan.ClipTo(targetBytes);
                state.PlannedBytes = plan.PlannedBytes;
                state.Phase = "copy";
                CloneResult result = CloneCore(srcPath, dstPath, plan, total, targetBytes, sectorSize, state, token, opt);

                // Secours : la copie intelligente a echoue (image figee utilisee, ou aucun octet
                // ecrit) -> le disque est recopie en entier.
                if (!result.Success && !result.Cancelled && plan.Smart)
                {
                    // The full-copy retry happens only after a smart pass that was neither
                    // successful nor cancelled, and that used a snapshot or wrote nothing.
                    if (plan.UsesSnapshot || result.CopiedBytes == 0)
                    {
                        string firstError = result.ErrorMessage;
                        // The first plan is disposed here. The replacement is disposed by the
                        // finally below.
                        plan.Dispose();
                        plan = CopyPlan.Full(total, "La copie intelligente a échoué (" + firstError
                            + ") : le disque a été recopié en entier.");
                        if (adapt != null) adapt(plan);
                        else if (targetBytes < total) plan.ClipTo(targetBytes);
                        // The new plan is sized from zero, so the counters of the failed pass are
                        // discarded.
                        state.BytesCopied = 0;   // la passe intelligente est oubliee
                        state.PlannedBytes = plan.PlannedBytes;
                        state.Phase = "copy";
                        result = CloneCore(srcPath, dstPath, plan, total, targetBytes, sectorSize, state, token, opt);
                    }
                }
                return result;
            }
            finally { if (plan != null) plan.Dispose(); }
        }

        // ==================================================================================
        // Coeur commun : lecture anticipee du "from" (thread) -> ecriture resiliente du "to"
        // ==================================================================================

        internal static CloneResult CloneCore(string srcPath, string dstPath, CopyPlan plan,
            long totalBytes, long targetBytes, int sectorSize, CloneProgressState state, CancellationToken token,
            CloneOptions opt = null)
        {
            bool tailTolerated = false;
            List<Sample> samples = new List<Sample>();
            Stopwatch sw = Stopwatch.StartNew();
            double elapsed = 0;
            long writtenBytes = 0;
            DiskIo src = null;
            ResilientWriter writer = null;

            // Pipeline de lecture anticipee : le lecteur lit le disque source pendant que
            // l'appelant ecrit, avec des chunks recycles. Les zones illisibles tolerees sont
            // consignees ici.
            var freeChunks = new BlockingCollection<Chunk>(PipelineDepth);
            var filledChunks = new BlockingCollection<Chunk>(PipelineDepth);
            // Both queues are bounded at PipelineDepth and the free queue is filled once, so at
            // most 6 buffers of 16 MB ever exist.
            for (int i = 0; i < PipelineDepth; i++) freeChunks.Add(new Chunk());
            List<BadRegion> badRegions = new List<BadRegion>();
            string journalPath = null;
            string fingerprint = "";
            long resumeBytes = 0;     // part du plan deja sur la cible d'une passe precedente
            long sinceJournal = 0;    // pour un point de reprise tous les 128 Mo
            bool resumed = false;
            string resumeNote = "";
            Action<long> saveJournal = null;
            try
            {
                src = DiskIo.Open(srcPath, true, false);
                writer = new ResilientWriter(DiskIo.Open(dstPath, false, true), opt == null ? null : opt.ReopenTarget,
                    opt == null ? 0 : opt.ReconnectWaitSeconds);
                if (opt != null)
                {
                    writer.FaultInjector = opt.WriteFaultInjector;
                    writer.SleepMsBase = opt.SleepMsBase;
                    writer.PollMs = opt.PollMs;
                }
                // The reader never touches state. Notes and the waiting flag are set from the
                // writer's callbacks, and ending a wait clears the note.
                writer.Note = s => state.Note = s;
                writer.Waiting = w => { state.Waiting = w; if (!w) state.Note = ""; };

                // Point de reprise : seulement avec un dossier de journal, sans deplacement de
                // partitions de fin et si toutes les zones sont lues sur le disque source.
                bool reusableEverywhere = opt != null && opt.JournalDir != null && plan.TailMoves == null;
                // Checkpoints are kept only when every extent is read from the source disk at its
                // own Offset. VerifyResumePoint and PlanPosToOffset rely on that. A live source
                // gets no journal directory, so it never gets checkpoints.
                if (reusableEverywhere)
                    foreach (Extent e in plan.Extents) if (e.Device != null) { reusableEverywhere = false; break; }
                if (reusableEverywhere)
                {
                    journalPath = CloneJournal.PathFor(opt.JournalDir, opt.SourceId, opt.TargetId);
                    fingerprint = CloneJournal.Fingerprint(plan, totalBytes);
                    string jp = journalPath, sid = opt.SourceId, tid = opt.TargetId, fp = fingerprint;
                    long plannedForJournal = plan.PlannedBytes;
                    saveJournal = upto =>
                    {
                        ResumeInfo ri = new ResumeInfo { Path = jp, SourceId = sid, TargetId = tid,
                            PlanFingerprint = fp, PlannedBytes = plannedForJournal, CopiedBytes = upto };
                        // The reader thread adds to this list through ReadTolerant while the
                        // writer saves, so the copy is taken under the list's lock.
                        lock (badRegions) ri.BadRegions.AddRange(badRegions);
                        CloneJournal.Save(ri);
                    };
                    if (opt.Resume)
                    {
                        ResumeInfo saved = CloneJournal.Load(journalPath);
                        if (saved == null) resumeNote = "Aucune copie interrompue trouvée : copie complète.";
                        else if (saved.PlanFingerprint != fingerprint || saved.SourceId != opt.SourceId || saved.TargetId != opt.TargetId)
                            resumeNote = "La copie interrompue ne correspond plus (zones à copier différentes) : copie complète.";
                        else
                        {
                            // The saved count is a position in the plan (bytes summed over the
                            // extents in order), not a disk offset. Backing off 64 MB makes the
                            // tail of the interrupted pass be copied again. The result is then
                            // rounded down to 4096. Example: a saved count of 200,001,000 gives
                            // 132,892,136, which rounds down to 132,890,624.
                            long point = Math.Max(0, saved.CopiedBytes - ResumeOverlapBytes);
                            point -= point % Align;
                            if (point <= 0) resumeNote = "La copie interrompue était trop peu avancée : copie complète.";
                            else if (!VerifyResumePoint(src, dstPath, plan.Extents, point)) resumeNote = "Les derniers blocs déjà copiés ne correspondent pas à la source (disque modifié ?) : copie complète.";
                            else
                            {
                                resumeBytes = point;
                                resumed = true;
                                // Only bad regions ending at or before the resume offset are kept.
                                // Regions past it are read again in this pass and recorded again.
                                long boundary = PlanPosToOffset(plan.Extents, point);
                                foreach (BadRegion br in saved.BadRegions)
                                    if (br.Offset + br.Length <= boundary) badRegions.Add(br);
                                // Guarded against an empty plan to avoid dividing by zero.
                                resumeNote = "Reprise de la copie interrompue à "
                                    + (plan.PlannedBytes > 0 ? (int)(point * 100 / plan.PlannedBytes) : 0) + " %.";
                            }
                        }
                    }
                }
                // Progress starts at the resume point, so the percentage continues from where the
                // earlier pass stopped.
                writtenBytes = resumeBytes;
                state.BytesCopied = resumeBytes;

                int stopFlag = 0;
                Exception readerError = null;
                List<Extent> extents = plan.Extents;
                long chunkCount = 0;
                // Chunks never span extents. Example: extents of 40 MB and 10 MB give 3 + 1 = 4
                // chunks.
                foreach (Extent e in extents)
                    chunkCount += (e.Length + ChunkSize - 1) / ChunkSize;
                var verifyChunks = SelectChunks(chunkCount);

                Thread reader = new Thread(() =>
                {
                    // Thread LECTEUR pur : aucune mise a jour d'interface ici ; elles passent
                    // par l'ecrivain.
                    var others = new Dictionary<string, DiskIo>();
                    try
                    {
                        long resume = resumeBytes;
                        foreach (Extent e in extents)
                        {
                            // resume counts plan bytes still to skip. Extents fully covered are
                            // skipped, and the first partly covered one starts resume bytes in.
                            // Example: with extents of 100 MB and 50 MB and resume = 120 MB, the
                            // first is skipped and the second starts at its Offset + 20 MB.
                            if (resume >= e.Length) { resume -= e.Length; continue; }
                            DiskIo from = src;
                            if (e.Device != null && !others.TryGetValue(e.Device, out from))
                            {
                                from = DiskIo.Open(e.Device, true, false);
                                others[e.Device] = from;
                            }
                            long pos = e.Offset + resume;
                            resume = 0;
                            long end = e.Offset + e.Length;
                            while (pos < end)
                            {
                                if (Volatile.Read(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                                Chunk ch;
                                // Takes and adds are timed (200 ms, 250 ms) so the reader rechecks
                                // stopFlag and cancellation while a queue is empty or full. A
                                // blocking call could leave it waiting after the writer has
                                // stopped.
                                if (!freeChunks.TryTake(out ch, 200)) continue;
                                int toRead = (int)Math.Min((long)ChunkSize, end - pos);
                                // An extent on another device is read at DeviceOffset plus the
                                // progress into the extent. The chunk keeps pos, so the data
                                // always lands on the target inside the extent's Offset range.
                                long at = e.Device == null ? pos : e.DeviceOffset + (pos - e.Offset);
                                try { BadSectorReader.ReadTolerant(from, at, pos, ch.Data, 0, toRead, MaxRetries,
                                    token, badRegions); }
                                catch (OperationCanceledException) { throw; }
                                ch.Offset = pos; ch.Length = toRead;
                                pos += toRead;
                                while (true)
                                {
                                    if (Volatile.Read(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                                    if (filledChunks.TryAdd(ch, 250)) break;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { readerError = ex; }
                    finally
                    {
                        foreach (DiskIo d in others.Values) { try { d.Dispose(); } catch { } }
                        // Completing the queue in finally ends the writer's GetConsumingEnumerable
                        // on every exit: finished, stopped, cancelled or failed. Without it the
                        // writer would block forever.
                        filledChunks.CompleteAdding();
                    }
                });
                reader.IsBackground = true;
                reader.Priority = ThreadPriority.AboveNormal;
                reader.Start();

                // Chunks already written by the earlier pass are counted as resumeBytes /
                // ChunkSize, so sample selection continues from there.
                long writeChunkIndex = resumeBytes / ChunkSize;
                bool aborted = false;

                try
                {
                    foreach (Chunk chk in filledChunks.GetConsumingEnumerable())
                    {
                        if (token.IsCancellationRequested) { aborted = true; break; }
                        try { writer.Write(chk.Offset, chk.Data, chk.Length, token); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception)
                        {
                            // Dans les 4 derniers Mo, un echec d'ecriture est tolere.
                            if (chk.Offset >= totalBytes - TailToleranceBytes)
                            {
                                tailTolerated = true;
                                break;
                            }
                            throw;
                        }
                        if (verifyChunks.Contains(writeChunkIndex))
                            AddSamples(samples, chk.Data, chk.Offset, chk.Length);
                        writeChunkIndex++;
                        writtenBytes += chk.Length;
                        // The buffer goes back to the reader only after it has been written and
                        // hashed by AddSamples. Returning it earlier would let the reader
                        // overwrite data that is still in use.
                        freeChunks.Add(chk);
                        sinceJournal += chk.Length;
                        if (saveJournal != null && sinceJournal >= JournalEveryBytes)
                        {
                            // Flush avant la sauvegarde : un point de reprise non ecrit ne sert a rien.
                            try { writer.Flush(); saveJournal(writtenBytes); } catch (Exception) { }
                            // The counter is reset even when flushing or saving fails. A failed
                            // checkpoint never stops the copy.
                            sinceJournal = 0;
                        }
                        state.BytesCopied = writtenBytes;
                        double e = sw.Elapsed.TotalSeconds;
                        // Speed is shown only after 0.15 s, so the first chunks do not give an
                        // inflated figure.
                        if (e > 0.15) state.SpeedMBs = Math.Round(writtenBytes / 1024.0 / 1024.0 / e, 1);
                    }
                }
                finally
                {
                    // Le lecteur surveille stopFlag dans ses boucles d'attente et s'arrete.
                    Volatile.Write(ref stopFlag, 1);
                    reader.Join(20000);
                }
                elapsed = sw.Elapsed.TotalSeconds;

                if (aborted || token.IsCancellationRequested)
                {
                    // Annulation : le point de reprise est conserve pour un Resume ulterieur.
                    if (saveJournal != null && writtenBytes > 0)
                        try { writer.Flush(); saveJournal(writtenBytes); } catch (Exception) { }
                    return new CloneResult { Success = false, Cancelled = true, CopiedBytes = writtenBytes };
                }

                // The reader's error is rethrown only after the cancellation check above. A
                // cancelled run therefore reports Cancelled, not the reader's exception.
                if (readerError != null) throw readerError;

                writer.Flush();
                if (!tailTolerated && writtenBytes < plan.PlannedBytes)
                    return new CloneResult { Success = false, CopiedBytes = writtenBytes,
                        ErrorMessage = "Le disque source s'est arrêté de répondre avant la fin de la copie." };

                // Copie terminee : plus besoin du point de reprise.
                if (journalPath != null) CloneJournal.Delete(journalPath);
            }
            catch (OperationCanceledException)
            {
                // saveJournal is set only after writer exists, so Flush never runs on a null
                // writer here.
                if (saveJournal != null && writtenBytes > 0)
                    try { writer.Flush(); saveJournal(writtenBytes); } catch (Exception) { }
                return new CloneResult { Success = false, Cancelled = true, CopiedBytes = writtenBytes };
            }
            catch (Exception ex)
            {
                return new CloneResult { Success = false, CopiedBytes = writtenBytes, ErrorMessage = ex.Message
                    + (journalPath != null && writtenBytes > 0 ? " La copie pourra être reprise (point de reprise conservé)." : "") };
            }
            finally
            {
                // Both handles are closed before verification and table edits, which reopen the
                // target on their own.
                if (src != null) src.Dispose();
                if (writer != null) writer.Dispose();
                state.Waiting = false;
                state.Note = "";
            }

            // Total des zones illisibles.
            long unreadTotal = 0;
            foreach (BadRegion br in badRegions)
                unreadTotal += br.Length;

            CloneResult result = new CloneResult
            {
                Success = true,
                TailTolerated = tailTolerated,
                BadRegions = badRegions,
                BadSectorBytes = unreadTotal,
                CopiedBytes = writtenBytes,
                SmartUsed = plan.Smart,
                PlannedBytes = plan.PlannedBytes,
                SkippedBytes = plan.SkippedBytes,
                PlanNote = plan.Note,
                Resumed = resumed,
                ResumedFromBytes = resumeBytes,
                WriteShrinkEvents = writer == null ? 0 : writer.ShrinkEvents,
                ReconnectEvents = writer == null ? 0 : writer.ReconnectEvents,
                ResumeNote = resumeNote,
                ElapsedSeconds = elapsed,
                AverageMBs = elapsed > 0 ? Math.Round(writtenBytes / 1024.0 / 1024.0 / elapsed, 1) : 0,
            };

            try
            {
                // Relecture des zones echantillonnees et comparaison aux donnees envoyees.
                state.Phase = "verify";
                state.SpeedMBs = 0;
                // A sample counts as verified only when its hash matches. It counts as a mismatch
                // only when it was read in full and differed. Unreadable samples count as neither,
                // so Verified needs at least one match and no mismatch.
                int verified = VerifySamples(dstPath, samples, token, out int mismatches, state);
                result.VerifiedRegions = verified;
                result.Verified = verified > 0 && mismatches == 0;
                if (mismatches > 0)
                {
                    result.Success = false;
                    result.ErrorMessage = "La vérification a détecté que " + mismatches
                        + " zone(s) du disque de destination ne correspondent pas aux données envoyées. "
                        + "Le clone n'est pas fiable : essayez un autre câble ou un autre port USB, puis recommencez.";
                    return result;
                }

                // Partitions deplacees vers la fin : leurs debuts sont remis a jour dans la table.
                if (plan.TailMoves != null && plan.TailMoves.Count > 0 && sectorSize >= 512)
                {
                    GptFixResult mf;
                    try
                    {
                        using (DiskIo dio = DiskIo.Open(dstPath, true, true))
                        using (var ds = new DiskStream(dio, targetBytes))
                            mf = GptFixer.RemapPartitionStarts(ds, targetBytes, sectorSize, plan.TailMoves);
                    }
                    catch (Exception fixEx)
                    {
                        mf = new GptFixResult { Failed = true, Message = fixEx.Message };
                    }
                    if (mf.Failed)
                    {
                        result.Success = false;
                        result.ErrorMessage = "Les partitions de fin de disque n'ont pas pu être replacées "
                            + "dans la table de partitions de la destination : " + mf.Message;
                        return result;
                    }
                }

                // Cible de taille differente de la source : la copie de secours de la table GPT
                // est replacee a la fin du disque destination.
                if (targetBytes != totalBytes && sectorSize >= 512)
                {
                    try
                    {
                        using (DiskIo gio = DiskIo.Open(dstPath, true, true))
                        using (var gs = new DiskStream(gio, targetBytes))
                        {
                            GptFixResult gr = GptFixer.RelocateBackupToEnd(gs, targetBytes, sectorSize);
                            result.GptAdapted = gr.Applied;
                            if (gr.Failed) result.GptNote = gr.Message;
                        }
                    }
                    catch (Exception gex)
                    {
                        result.GptNote = "Adaptation de la table GPT impossible : " + gex.Message;
                    }
                }

                // Cible plus petite sans deplacement prevu : la partition de recuperation de fin
                // de disque est replacee a la fin de la cible.
                if (sectorSize >= 512 && targetBytes < totalBytes && plan.TailMoves == null)
                {
                    try
                    {
                        using (DiskIo rio = DiskIo.Open(dstPath, true, true))
                        using (var rs = new DiskStream(rio, targetBytes))
                        {
                            GptFixResult rr = GptFixer.MoveTrailingRecoveryToEnd(rs, targetBytes, sectorSize);
                            if (rr.Applied || rr.Failed) result.LayoutNote = rr.Message;
                        }
                    }
                    catch (Exception rex)
                    {
                        result.LayoutNote = "Déplacement de la partition de récupération impossible : " + rex.Message;
                    }
                }

                // Renouvellement de l'identite du disque destination.
                if (sectorSize >= 512)
                {
                    try
                    {
                        using (DiskIo iio = DiskIo.Open(dstPath, true, true))
                        using (var isx = new DiskStream(iio, targetBytes))
                        {
                            IdentityResult id = GptFixer.RegenerateIdentity(isx, targetBytes, sectorSize);
                            result.Identity = id;
                            result.IdentityRegenerated = id.Applied;
                            if (id.Failed) result.IdentityNote = id.Message;
                        }
                    }
                    catch (Exception id2ex)
                    {
                        result.IdentityNote = "Renouvellement de l'identité du disque impossible : " + id2ex.Message;
                    }
                }

            }
            catch (OperationCanceledException)
            {
                return new CloneResult { Success = false, Cancelled = true, CopiedBytes = writtenBytes };
            }

            return result;
        }


        /// <summary>
        /// Convertit une position dans le plan de copie en offset reel du disque source (zones
        /// sautees franchies), en parcourant le plan dans l'ordre.
        /// </summary>
        private static long PlanPosToOffset(List<Extent> extents, long planBytes)
        {
            long acc = 0;
            foreach (Extent e in extents)
            {
                // Example: with extents {Offset 0, 100} and {Offset 1000, 50}, plan position 120
                // maps to 1020.
                if (planBytes < acc + e.Length)
                    return e.Offset + (planBytes - acc);
                acc += e.Length;
            }
            // A position at or past the end of the plan maps to the end of the last extent, and an
            // empty plan maps to 0.
            return extents.Count == 0 ? 0 : extents[extents.Count - 1].Offset + extents[extents.Count - 1].Length;
        }

        /// <summary>
        /// Avant de reprendre, les derniers blocs deja recopies sur la cible (jusqu'a 4 Mo)
        /// doivent etre identiques a la source. Lecture pure ; en cas de doute, copie complete.
        /// </summary>
        private static bool VerifyResumePoint(DiskIo src, string dstPath, List<Extent> extents, long resumeBytes)
        {
            if (resumeBytes <= 0) return true;
            long acc = 0;
            Extent owner = null;
            long ownerLen = 0;
            // The loop finds the extent holding the last byte before resumeBytes, and how much of
            // it lies before that point.
            foreach (Extent e in extents)
            {
                if (resumeBytes <= acc) break;
                owner = e;
                ownerLen = Math.Min(e.Length, resumeBytes - acc);
                acc += e.Length;
            }
            // Returning false makes the caller fall back to a full copy.
            if (owner == null || ownerLen <= 0) return false;
            long len = Math.Min(TailToleranceBytes, ownerLen);
            len -= len % Align;
            if (len <= 0) return false;
            // The compared window ends at the resume point and stays inside that one extent.
            // Example: 10 MB into an extent gives [Offset + 6 MB, Offset + 10 MB). A window
            // shorter than 4096 bytes returns false.
            long off = owner.Offset + ownerLen - len;
            try
            {
                byte[] fromData = new byte[len];
                byte[] toData = new byte[len];
                if (src.Read(off, fromData, (int)len) != len) return false;
                using (DiskIo dst = DiskIo.Open(dstPath, true, false))
                {
                    if (dst.Read(off, toData, (int)len) != len) return false;
                }
                return HashEquals(fromData, toData);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Selection deterministe des chunks relus en fin de copie : 48 repartis
        /// sur tout le plan, dont le tout premier et le tout dernier.
        /// </summary>
        private static HashSet<long> SelectChunks(long chunkCount)
        {
            var set = new HashSet<long>();
            if (chunkCount <= 0) return set;
            // With 48 chunks or fewer, every chunk is sampled.
            if (chunkCount <= VerifyChunkTarget)
            {
                for (long i = 0; i < chunkCount; i++) set.Add(i);
                return set;
            }
            // Indices are spread evenly and rounded. Example: with 1000 chunks they are 0, 21, 43,
            // ..., 999. Duplicates collapse in the set, so there are at most 48 indices.
            for (int k = 0; k < VerifyChunkTarget; k++)
                set.Add((long)Math.Round(k * (chunkCount - 1) / (double)(VerifyChunkTarget - 1)));
            set.Add(0);
            set.Add(chunkCount - 1);
            return set;
        }

        /// <summary>
        /// Echantillons du debut et de la fin d'un chunk (1 Mo chacun, alignes).
        /// </summary>
        private static void AddSamples(List<Sample> samples, byte[] data, long chunkStart, int chunkLen)
        {
            // A sample covers whole 4096-byte blocks inside the chunk. A head sample of up to 1 MB
            // starts at the first aligned offset. A tail sample of up to 1 MB ends at the last
            // aligned offset. Example: a 16 MB chunk at an aligned offset gives [0, 1 MB) and [15
            // MB, 16 MB).
            long chunkEnd = chunkStart + chunkLen;
            long aligned = chunkEnd - (chunkEnd % Align);
            long head = chunkStart;
            if (head % Align != 0) head += Align - (head % Align);
            long headLen = Math.Min(VerifyRegionSize, aligned - head);
            headLen -= headLen % Align;
            if (headLen > 0) AddSample(samples, data, chunkStart, head, (int)headLen);
            long tail = Math.Max(head, aligned - VerifyRegionSize);
            tail -= tail % Align;
            if (tail < head) tail = head;
            long tailLen = aligned - tail;
            // The tail is added only if it does not overlap the head. A 1.5 MB chunk therefore
            // gives only its head sample.
            if (tailLen > 0 && tail >= head + Math.Max(headLen, 0))
                AddSample(samples, data, chunkStart, tail, (int)tailLen);
        }

        private static void AddSample(List<Sample> samples, byte[] data, long chunkStart, long start, int length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Data[0] holds the byte at chunkStart, so the hash starts at start - chunkStart.
                byte[] h = sha.ComputeHash(data, (int)(start - chunkStart), length);
                samples.Add(new Sample { Offset = start, Length = length, Hash = h });
            }
        }

        /// <summary>Relecture et comparaison, tolerante aux soubresauts du peripherique.</summary>
        private static int VerifySamples(string dstPath, List<Sample> samples, CancellationToken token,
            out int mismatches, CloneProgressState state)
        {
            mismatches = 0;
            if (state != null) { state.VerifyTotal = samples.Count; state.VerifyDone = 0; }
            if (samples.Count == 0) return 0;
            int verified = 0;
            try
            {
                using (DiskIo io = DiskIo.Open(dstPath, true, false))
                using (SHA256 sha = SHA256.Create())
                {
                    foreach (Sample s in samples)
                    {
                        token.ThrowIfCancellationRequested();
                        byte[] buf = new byte[s.Length];
                        bool ok = false;
                        bool readOk = false;
                        // Each sample gets two reads, 300 ms apart, to ride out a device that
                        // briefly drops.
                        for (int attempt = 0; attempt < 2 && !ok; attempt++)
                        {
                            try
                            {
                                int read = io.Read(s.Offset, buf, s.Length);
                                if (read != s.Length) continue;
                                readOk = true;
                                if (HashEquals(sha.ComputeHash(buf), s.Hash)) ok = true;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception) { }
                            if (!ok && attempt == 0) Thread.Sleep(300);
                        }
                        if (ok) verified++;
                        else if (readOk) mismatches++;
                        if (state != null) state.VerifyDone++;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* relecture impossible : on reste sur ce qui a ete lu */ }
            return verified;
        }

        private static bool HashEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Up to MaxRetries retries follow the first failure, 7 attempts in all. The waits are 250,
        /// 500, ..., 1500 ms (5250 ms in all), and the last exception is rethrown. Cancellation is
        /// checked before each attempt, not during a wait.
        /// </summary>
        private static void WriteWithRetry(DiskIo io, long offset, byte[] buf, int count, CancellationToken token)
        {
            int attempt = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try { io.Write(offset, buf, count); return; }
                catch (Exception)
                {
                    attempt++;
                    if (attempt > MaxRetries) throw;
                    Thread.Sleep(250 * attempt);
                }
            }
        }

        /// <summary>
        /// Each slot owns a 16 MB buffer allocated once. The buffer is reused for every chunk it
        /// carries.
        /// </summary>
        private sealed class Chunk { public long Offset; public int Length; public byte[] Data = new byte[ChunkSize]; }
        // Disque systeme en ligne : une seule analyse a la fois.
        private static readonly object LiveSnapshotGate = new object();
        private sealed class Sample { public long Offset; public int Length; public byte[] Hash; }
    }
}
