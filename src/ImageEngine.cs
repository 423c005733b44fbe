/*
 * Copies a physical disk, or one partition of it, into a single image file, and writes such an
 * image back onto a disk. Capture turns a CopyPlan into a header that lists the disk extents kept.
 * It then streams those extents through a reader thread, a pool of six 16 MiB buffers and a
 * separate hashing thread, and appends the SHA-256 of all data bytes after them. The file is built
 * under a .tmp name and renamed only once complete. Deployment reads the header back and checks
 * that the destination suits the image, maps the data stream onto disk offsets and compares the
 * stored hash. It then re-reads sampled windows hashed during the write and, for whole-disk
 * images, has GptFixer adjust the partition table and disk identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiskCloner
{
    /// <summary>
    /// Copie disque <-> image fichier .esi (format > 2 To, SHA-256 intégré, vérification).
    /// </summary>
    public static class ImageEngine
    {
        // ESIMG1 : version 3 — capture smart (zéros omis) avec structures préservées intégralement,
        // moteur de chemin partagé (pipeline 6 tampons de 16 Mo), hachage tampon par tampon,
        // images de partition seule, table minimale MBR/GPT
        internal sealed class Chunk
        {
            /// <summary>
            /// Each buffer is allocated at ChunkSize (16 MiB) when the pool is filled and then
            /// reused; only the first Length bytes are valid, and a capture chunk can hold fewer
            /// than 16 MiB.
            /// </summary>
            public byte[] Data = new byte[ChunkSize];
            public int Length;
            /// <summary>
            /// Position of the first byte in the stream formed by concatenating all extents, not a
            /// disk offset; deployment maps it back to the disk through the extent list.
            /// </summary>
            public long LogicalOffset;
            /// <summary>Lignes de travail encore utilisant ce tampon : il retourne
            /// à l'équipe quand les deux (threads d'écriture + hachage) ont fini.</summary>
            public int Pending;
        }

        /// <summary>Somme SHA-256 d'une image, calculée hors du thread principal.</summary>
        internal sealed class AsyncHasher
        {
            /// <summary>
            /// Bounded to 8, but each pipeline owns only six buffers, so at most six chunks can
            /// wait here at once.
            /// </summary>
            private readonly BlockingCollection<Chunk> _queue = new BlockingCollection<Chunk>(8);
            /// <summary>
            /// A single SHA256 instance fed block by block by one consuming thread, so chunks are
            /// hashed in Submit order and the result equals the hash of all chunks concatenated.
            /// </summary>
            private readonly SHA256 _sha = SHA256.Create();
            private readonly Thread _thread;
            private readonly Action<Chunk> _release;
            /// <summary>
            /// Set by the hashing thread on the first failure; Finish rethrows it on the caller's
            /// thread.
            /// </summary>
            private Exception _error;

            public AsyncHasher(Action<Chunk> release)
            {
                _release = release;
                // A background thread does not keep the process alive if the application exits
                // while hashing is still running.
                _thread = new Thread(Run);
                _thread.IsBackground = true;
                _thread.Start();
            }

            private void Run()
            {
                foreach (var chunk in _queue.GetConsumingEnumerable())
                {
                    // After a failure the remaining chunks are no longer hashed, but they are
                    // still released below, so the producer's pool keeps refilling and the
                    // pipeline drains instead of blocking.
                    if (_error == null)
                    {
                        try { _sha.TransformBlock(chunk.Data, 0, chunk.Length, null, 0); }
                        catch (Exception ex) { _error = ex; }
                    }
                    _release(chunk); // retour à l'équipe du producteur quand le hachage est fini
                }
            }

            public void Submit(Chunk c)
            {
                // Pending is set to 2 before the chunk becomes visible to the hashing thread.
                // Neither the writer's decrement nor the release callback can then return the
                // buffer until both have finished with it.
                c.Pending = 2;
                _queue.Add(c);
            }

            public void Stop()
            {
                // Exceptions from CompleteAdding are swallowed so that Stop can run from finally
                // blocks and again from Finish; the join then waits at most 20 seconds for queued
                // chunks to be hashed.
                try { _queue.CompleteAdding(); } catch { }
                _thread.Join(20000);
            }

            public byte[] Finish()
            {
                // Stop runs again so the thread has consumed every queued chunk before the digest
                // is closed; an earlier hashing error is rethrown instead of returning a partial
                // hash.
                Stop();
                if (_error != null) throw _error;
                // The empty final block closes the running hash, so Hash holds the 32-byte digest
                // of every byte passed to TransformBlock.
                _sha.TransformFinalBlock(new byte[0], 0, 0);
                return _sha.Hash;
            }
        }

        /// <summary>
        /// The first 8 bytes of every image; ReadHeader compares all eight before it reads any
        /// other field.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ESIMG1\0\0");
        /// <summary>
        /// Unit of the read, hash and write pipeline; deployment also numbers chunks in this unit
        /// when it chooses which ones to sample for verification.
        /// </summary>
        private const int ChunkSize = 16 * 1024 * 1024;
        /// <summary>
        /// Buffers per pool; at 16 MiB each, a capture or deployment keeps about 96 MiB of chunk
        /// data in flight.
        /// </summary>
        private const int PipelineDepth = 6;
        /// <summary>
        /// Passed to BadSectorReader.ReadTolerant during capture, and used by WriteWithRetry as the
        /// number of retries after a first failed write.
        /// </summary>
        private const int MaxRetries = 6;
        /// <summary>
        /// Upper bound on sampled chunks: images of 48 chunks (768 MiB of data) or fewer are
        /// sampled chunk by chunk in full.
        /// </summary>
        private const int VerifyChunkTarget = 48;
        /// <summary>
        /// Size of each verification window; AddSamples takes up to two of them per sampled chunk.
        /// </summary>
        private const int VerifyRegionSize = 1024 * 1024;
        /// <summary>
        /// Used here only as the FileStream buffer size when ReadInfo opens an image.
        /// </summary>
        private const int Align = 4096;

        /// <summary>
        /// Written only for compact images, which carry the trailing-partition table; every other
        /// image is written as version 2, and ReadHeader accepts versions 1 to 3.
        /// </summary>
        private const int FormatVersion = 3;
        private const int HeaderSize = 64;
        /// <summary>
        /// Bits of the flags word at header offset 36. WriteHeader never sets both, because
        /// CaptureCore only treats a capture as compact when it is not a partition image.
        /// </summary>
        private const int FlagPartitionImage = 1;
        private const int FlagCompact = 2;
        /// <summary>
        /// How much of the start of the disk ReadImageLayout rebuilds from the image to parse the
        /// partition table, capped at the disk size.
        /// </summary>
        private const int LayoutProbeBytes = 1024 * 1024;

        /// <summary>
        /// Reads per verification sample; a failed first attempt is followed by a pause of
        /// ReReadDelayMs before the second one.
        /// </summary>
        private const int ReReadAttempts = 2;
        private const int ReReadDelayMs = 300;

        // ---------------- Capture ----------------

        public static Task<ImageResult> CaptureAsync(DiskInfo source, bool smart, string imagePath,
            CloneProgressState state, CancellationToken token)
        {
            // Whole-disk capture: -1 as the partition offset tells the core not to restrict the
            // plan and not to flag a partition image.
            return CaptureAsync(source, smart, imagePath, -1, 0, state, token, null);
        }

        public static Task<ImageResult> CaptureAsync(DiskInfo source, bool smart, string imagePath,
            CloneProgressState state, CancellationToken token, ShrinkPlan compact)
        {
            // Whole-disk capture that becomes compact when a ShrinkPlan is given; the plan is
            // adapted to it before any copying.
            return CaptureAsync(source, smart, imagePath, -1, 0, state, token, compact);
        }

        /// <summary>Image d'une seule partition (<paramref name="partitionOffset"/> = -1 : disque entier).</summary>
        public static Task<ImageResult> CaptureAsync(DiskInfo source, bool smart, string imagePath,
            long partitionOffset, long partitionLength, CloneProgressState state, CancellationToken token)
        {
            // Partition capture passes no ShrinkPlan; the private overload tests the partition
            // branch first, so a partition image is never compact.
            return CaptureAsync(source, smart, imagePath, partitionOffset, partitionLength, state, token, null);
        }

        private static Task<ImageResult> CaptureAsync(DiskInfo source, bool smart, string imagePath,
            long partitionOffset, long partitionLength, CloneProgressState state, CancellationToken token,
            ShrinkPlan compact)
        {
            // Planning and copying run on a pool thread; progress goes through state, and the
            // task's result is only the final ImageResult.
            return Task.Run(() =>
            {
                long disk = (long)source.Size;
                bool isProtected = source.IsProtected;
                CopyPlan plan = null;
                try
                {
                    state.Phase = "plan";
                    // Smart planning reads the live disk, so an offline disk, or any exception
                    // from SmartPlanner.Build, falls back to a full plan instead of failing the
                    // capture.
                    if (smart && !source.IsOffline)
                    {
                        try { plan = SmartPlanner.Build(source.Number, disk, isProtected); }
                        catch (Exception) { plan = null; }
                    }
                    // The note explains the fallback only when smart mode was asked for; a
                    // deliberate full capture gets an empty note.
                    if (plan == null)
                        plan = CopyPlan.Full(disk, smart ? "Image complète (analyse du disque impossible)." : "");

                    if (partitionOffset >= 0)
                    {
                        // Limits the plan to the partition's byte range [offset, offset + length);
                        // the compact branch below is then not taken.
                        plan.Restrict(partitionOffset, partitionOffset + partitionLength);
                    }
                    else if (compact != null)
                    {
                        // Image compacte : la partition Windows est raccourcie avant la capture ; elle est
                        // annoncée à l'en-tête, ce qui permet de redéployer l'image sur un disque plus petit
                        // grâce au moteur existant d'adaptation de la table.
                        ShrinkClone.AdaptCopyPlan(plan, compact,
                            @"\\.\PhysicalDrive" + source.Number);
                        // CaptureCore treats the capture as compact only when the plan has
                        // TailMoves and a positive CompactMinTarget, and then writes this minimum
                        // into the header instead of deriving one from the table.
                        plan.CompactMinTarget = compact.CompactMinTarget;
                        plan.Note = "Image compacte : partition Windows réduite à "
                            + PartitionInfo.FormatBytes((ulong)compact.NewWinBytes) + ", redéployable sur un disque d'au moins "
                            + PartitionInfo.FormatBytes((ulong)compact.CompactMinTarget) + ".";
                    }
                    // Published before copying so progress can be shown against the bytes actually
                    // planned, which for a smart plan can be less than the disk size.
                    state.PlannedBytes = plan.PlannedBytes;
                    state.Phase = "copy";

                    string srcPath = @"\\.\PhysicalDrive" + source.Number;
                    return CaptureCore(srcPath, imagePath, plan, disk, (int)source.LogicalSectorSize,
                        source.DisplayName, partitionOffset, partitionLength, state, token);
                }
                finally
                {
                    // The plan is disposed here whether the capture succeeds, fails or throws;
                    // CaptureCore uses it but does not dispose it.
                    if (plan != null) plan.Dispose();
                }
            });
        }

        /// <summary>Capture bas niveau depuis un disque physique ; exposée pour les tests sur image.</summary>
        internal static ImageResult CaptureCore(string srcPath, string imagePath, CopyPlan plan, long diskBytes,
            int sectorSize, string sourceName, CloneProgressState state, CancellationToken token)
        {
            // Whole-disk variant for tests; -1 and 0 mean no partition restriction.
            return CaptureCore(srcPath, imagePath, plan, diskBytes, sectorSize, sourceName, -1, 0, state, token);
        }

        /// <summary>Capture bas niveau ; exposée pour les tests sur image.</summary>
        internal static ImageResult CaptureCore(string srcPath, string imagePath, CopyPlan plan, long diskBytes,
            int sectorSize, string sourceName, long partitionOffset, long partitionLength,
            CloneProgressState state, CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            long totalDone = 0;
            FileStream fs = null;
            DiskIo src = null;
            // The image is built under this name and renamed only after the data and hash are
            // flushed, so nothing is written under imagePath until the image is complete; the
            // finally block deletes any leftover.
            string tmp = imagePath + ".tmp";
            bool partImage = partitionOffset >= 0;

            try
            {
                src = DiskIo.Open(srcPath, true, false);
                // Minimum destination size stored in the header: the partition length for a
                // partition image, the planned minimum for a compact image, otherwise the smallest
                // size the partition table allows.
                long targetBytes = diskBytes;
                bool compact = !partImage && plan.TailMoves != null && plan.CompactMinTarget > 0;
                if (partImage)
                {
                    targetBytes = partitionLength;
                }
                else if (compact)
                {
                    // Image compacte : la partition Windows a été raccourcie avant la capture ; la taille
                    // minimale redéployable est connue depuis le plan.
                    targetBytes = plan.CompactMinTarget;
                }
                else if (sectorSize >= 512)
                {
                    // Taille minimale réelle annoncée dans l'en-tête : permet le déploiement
                    // sur un disque plus petit tant que tous les segments y tiennent
                    try
                    {
                        // The layout is read through a stream over the source handle that is
                        // already open; if it cannot be read, the catch keeps the full disk size
                        // as the minimum.
                        using (var ds = new DiskStream(src, diskBytes))
                        {
                            var layout = DiskLayout.Read(ds, diskBytes, sectorSize);
                            // Clamped between 68 sectors and the disk size. With 512-byte sectors,
                            // a layout minimum of 0 gives 34,816 bytes; a 120 GB minimum on a 500
                            // GB disk gives 120 GB.
                            targetBytes = Math.Min(diskBytes, Math.Max(layout.MinTargetBytes, (long)sectorSize * 68));
                        }
                    }
                    catch { targetBytes = diskBytes; }
                }

                // Written sequentially through a 1 MiB buffer; FileMode.Create replaces any
                // leftover .tmp from an earlier run.
                fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, false);
                // Header, name, extent table and any tail table come first, and the data follows
                // them directly; ReadHeader records where they end as the start of the data.
                WriteHeader(fs, diskBytes, sectorSize, plan.Extents, sourceName, partImage, partitionOffset,
                    partitionLength, targetBytes, compact ? plan.TailMoves : null);

                // The mapper turns positions in the concatenated extent stream into disk offsets;
                // TotalLogicalBytes is the amount a complete capture must copy.
                var mapper = new ExtentMapper(plan.Extents);
                long totalLogical = mapper.TotalLogicalBytes;

                // -------- Lecture et écriture en parallèle : un thread lit le disque pendant que
                // les tampons reçus sont hachés, comptés et écrits ; six tampons de 16 Mo au plus.
                var freeChunks = new BlockingCollection<Chunk>(PipelineDepth);
                var filledChunks = new BlockingCollection<Chunk>(PipelineDepth);


                // Six buffers circulate. The reader takes a free one, fills it and queues it as
                // filled; the writer and the hasher each release it, and the last release puts it
                // back into freeChunks.
                for (int i = 0; i < PipelineDepth; i++) freeChunks.Add(new Chunk());
                // Written by the reader thread and read here only after the reader has been
                // joined.
                Exception readerError = null;
                // Set to 1 by the consuming side in its finally block; the reader polls it with
                // VolatileRead, so it stops waiting on the queues once the consumer has gone.
                int stopFlag = 0;
                var badRegions = new List<BadRegion>();

                var reader = new Thread(() =>
                {
                    // Périphériques supplémentaires ouverts à la demande, par chemin
                    var devices = new Dictionary<string, DiskIo>();
                    try
                    {
                        long logicalPos = 0;
                        while (logicalPos < totalLogical)
                        {
                            if (Thread.VolatileRead(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                            // The 200 ms timeout lets the loop recheck stopFlag and the token,
                            // instead of blocking forever when the consumer no longer returns
                            // buffers.
                            if (!freeChunks.TryTake(out var chunk, 200)) continue;
                            // TryMap gives the disk offset and the byte count to read there, at
                            // most ChunkSize, so a chunk can be shorter than 16 MiB. A failed
                            // mapping returns the buffer and ends reading; totalDone then falls
                            // short of totalLogical and the capture fails.
                            if (!mapper.TryMap(logicalPos, ChunkSize, out var diskOffset, out int toRead))
                            { freeChunks.Add(chunk); return; }
                            // An extent may name another device; the extent containing the disk
                            // offset decides whether the read is redirected.
                            var ext = FindExtentDevice(plan.Extents, diskOffset);
                            // Zone portée par un autre périphérique : lecture à son propre décalage
                            var r = src;
                            long devOffset = diskOffset;
                            if (ext != null && ext.Device != null)
                            {
                                if (!devices.TryGetValue(ext.Device, out r))
                                {
                                    r = DiskIo.Open(ext.Device, true, false);
                                    devices[ext.Device] = r;
                                }
                                // Keeps the same relative position inside the extent on the other
                                // device. For example, an extent at disk offset 10 GiB with
                                // DeviceOffset 2 GiB maps 10 GiB + 4 MiB to 2 GiB + 4 MiB.
                                devOffset = ext.DeviceOffset + (diskOffset - ext.Offset);
                            }
                            // The read is made at the device offset, and the disk offset is passed
                            // as well. Regions the tolerant read reports accumulate in badRegions,
                            // which is summed only after the reader has been joined.
                            BadSectorReader.ReadTolerant(r, devOffset, diskOffset, chunk.Data, 0, toRead,
                                MaxRetries, token, badRegions);
                            chunk.LogicalOffset = logicalPos;
                            chunk.Length = toRead;
                            // logicalPos advances by the bytes actually mapped, so each chunk's
                            // LogicalOffset starts where the previous chunk ended.
                            logicalPos += toRead;
                            bool added = false;
                            // The bounded add is retried every 250 ms so a stop or cancellation is
                            // noticed even while the filled queue is full.
                            while (!added)
                            {
                                if (Thread.VolatileRead(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                                added = filledChunks.TryAdd(chunk, 250);
                            }
                        }
                    }
                    catch (Exception ex) { readerError = ex; }
                    finally
                    {
                        // Only the extra devices opened for redirected extents are closed here;
                        // the main source handle belongs to the enclosing method.
                        foreach (var d in devices.Values) { try { d.Dispose(); } catch { } }
                        // The filled queue is completed on every exit path, so the consumer's
                        // foreach ends whether the reader finished, stopped early or threw.
                        filledChunks.CompleteAdding();
                    }
                });
                reader.IsBackground = true;
                reader.Priority = ThreadPriority.AboveNormal;
                reader.Start();

                bool cancelled = false;
                // The callback runs on the hashing thread. Interlocked.Decrement lets the writer
                // and the hasher release a chunk in either order, and only the one that brings
                // Pending to zero returns the buffer.
                var hasher = new AsyncHasher(done =>
                {
                    // Retour à l'équipe quand les deux usagers (écriture + somme) ont fini
                    if (Interlocked.Decrement(ref done.Pending) == 0) freeChunks.Add(done);
                }); // SHA-256 sur son propre thread
                try
                {
                    foreach (var chunk in filledChunks.GetConsumingEnumerable())
                    {
                        // Cancellation breaks out at once; the check after the finally block then
                        // reports the capture as cancelled.
                        if (token.IsCancellationRequested) { cancelled = true; break; }
                        // Submitted before the write so that hashing this chunk overlaps the file
                        // write; both only read chunk.Data.
                        hasher.Submit(chunk);
                        fs.Write(chunk.Data, 0, chunk.Length);
                        totalDone += chunk.Length;
                        if (Interlocked.Decrement(ref chunk.Pending) == 0) freeChunks.Add(chunk);
                        state.BytesCopied = totalDone;
                        double el = sw.Elapsed.TotalSeconds;
                        // Speed is published only after 150 ms, so tiny elapsed times do not give
                        // huge figures; for example, 320 MiB after 4 s shows 80.0.
                        if (el > 0.15) state.SpeedMBs = Math.Round((totalDone / 1048576.0) / el, 1);
                    }
                }
                finally
                {
                    // Setting the flag lets a reader blocked on full or empty queues exit before
                    // the join. Both the join and the hasher's stop are capped at 20 s, so a stuck
                    // device cannot block the task indefinitely.
                    Thread.VolatileWrite(ref stopFlag, 1);
                    reader.Join(20000);
                    hasher.Stop();
                }
                // Cancellation is tested before readerError, so a read aborted by cancellation is
                // reported as cancelled rather than as an error.
                if (cancelled || token.IsCancellationRequested)
                    return new ImageResult { Success = false, Cancelled = true };
                if (readerError != null) throw readerError;
                // A reader that stopped without throwing, for example after a failed mapping,
                // leaves fewer bytes copied than planned.
                if (totalDone != totalLogical)
                    return new ImageResult { Success = false, ErrorMessage = "Le disque source s'est arrêté de répondre avant la fin de la capture." };

                // Finish comes after the loop and Stop so every chunk has been hashed; the 32-byte
                // digest goes right after the data, where DeployCore reads it.
                byte[] hash = hasher.Finish();
                fs.Write(hash, 0, hash.Length);
                // Flush(true) pushes the file contents to the storage device before the rename, so
                // the renamed image is complete on disk.
                fs.Flush(true);
                fs.Dispose(); fs = null;
                src.Dispose(); src = null;

                // An existing image with the same name is removed only now, once the new one is
                // complete.
                if (File.Exists(imagePath)) File.Delete(imagePath);
                File.Move(tmp, imagePath);

                // Total des zones illisibles signalées pendant la lecture
                long badBytes = 0;
                foreach (var br in badRegions) badBytes += br.Length;

                // SkippedBytes counts what smart planning left out; for example, a 500 GB disk
                // with 120 GB planned reports 380 GB skipped.
                return new ImageResult
                {
                    Success = true,
                    SmartUsed = plan.Smart,
                    BadRegions = badRegions,
                    BadSectorBytes = badBytes,
                    DiskBytes = partImage ? partitionLength : diskBytes,
                    PlannedBytes = plan.PlannedBytes,
                    SkippedBytes = (partImage ? partitionLength : diskBytes) - plan.PlannedBytes,
                    PlanNote = plan.Note,
                    IsPartitionImage = partImage,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    AverageMBs = sw.Elapsed.TotalSeconds > 0 ? Math.Round((totalDone / 1048576.0) / sw.Elapsed.TotalSeconds, 1) : 0
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from any step is reported the same way as a polled
                // cancellation.
                return new ImageResult { Success = false, Cancelled = true };
            }
            catch (Exception ex)
            {
                // Other failures become an unsuccessful result carrying the exception message; the
                // finally block still releases handles and removes the .tmp file.
                return new ImageResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                if (fs != null) { try { fs.Dispose(); } catch { } }
                if (src != null) { try { src.Dispose(); } catch { } }
                // After a successful rename the .tmp file no longer exists, so only failed or
                // cancelled captures leave something to delete here.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Linear search for the extent whose half-open range [Offset, Offset + Length) contains
        /// the disk offset; it returns null when none does, and the reader then stays on the source
        /// disk.
        /// </summary>
        private static Extent FindExtentDevice(List<Extent> extents, long diskOffset)
        {
            foreach (var ext in extents)
            {
                if (diskOffset >= ext.Offset && diskOffset < ext.Offset + ext.Length) return ext;
            }
            return null;
        }

        /// <summary>
        /// Writes, in order: the 64-byte fixed header, a 4-byte name length and the UTF-8 name, 16
        /// bytes per extent (offset, length), and for compact images a 4-byte count and 24 bytes
        /// per tail (old start, length, new start). BitConverter writes every field in the
        /// machine's byte order.
        /// </summary>
        private static void WriteHeader(FileStream fs, long diskBytes, int sectorSize, List<Extent> extents,
            string sourceName, bool partitionImage, long partitionOffset, long partitionLength,
            long minTargetBytes, List<ShrinkTail> tails)
        {
            // En-tête fixe de 64 octets
            byte[] head = new byte[HeaderSize];
            Array.Copy(Magic, head, 8);
            // Version 3 only when a tail table follows. Readers rely on the compact flag, not on
            // the version, to decide whether to read that table.
            BitConverter.GetBytes(tails != null ? FormatVersion : 2).CopyTo(head, 8);
            // Fixed offsets: 12 disk size, 20 sector size, 24 extent count, 28 capture time in UTC
            // ticks, 36 flags, 40 and 48 partition offset and length (0 for whole disks), 56
            // minimum target size.
            BitConverter.GetBytes(diskBytes).CopyTo(head, 12);
            BitConverter.GetBytes(sectorSize).CopyTo(head, 20);
            BitConverter.GetBytes(extents.Count).CopyTo(head, 24);
            BitConverter.GetBytes(DateTime.UtcNow.Ticks).CopyTo(head, 28);
            int flags = (partitionImage ? FlagPartitionImage : 0) | (tails != null ? FlagCompact : 0);
            BitConverter.GetBytes(flags).CopyTo(head, 36);
            BitConverter.GetBytes(partitionImage ? partitionOffset : 0L).CopyTo(head, 40);
            BitConverter.GetBytes(partitionImage ? partitionLength : 0L).CopyTo(head, 48);
            BitConverter.GetBytes(minTargetBytes).CopyTo(head, 56);
            fs.Write(head, 0, HeaderSize);

            // A null name is stored as length 0 with no bytes; ReadHeader then leaves SourceName
            // empty.
            byte[] nameBytes = Encoding.UTF8.GetBytes(sourceName ?? "");
            byte[] nameLen = BitConverter.GetBytes(nameBytes.Length);
            fs.Write(nameLen, 0, 4);
            if (nameBytes.Length > 0) fs.Write(nameBytes, 0, nameBytes.Length);

            // ReadImageLayout and AddSample find each extent's data by summing the lengths of the
            // extents listed before it, so the order of this table is the order of the data.
            byte[] buf = new byte[extents.Count * 16];
            for (int i = 0; i < extents.Count; i++)
            {
                BitConverter.GetBytes(extents[i].Offset).CopyTo(buf, i * 16);
                BitConverter.GetBytes(extents[i].Length).CopyTo(buf, i * 16 + 8);
            }
            fs.Write(buf, 0, buf.Length);

            if (tails != null)
            {
                // The tail count and triples are written only for compact images, matching the
                // compact flag set above.
                fs.Write(BitConverter.GetBytes(tails.Count), 0, 4);
                foreach (var tail in tails)
                {
                    fs.Write(BitConverter.GetBytes(tail.OldStartBytes), 0, 8);
                    fs.Write(BitConverter.GetBytes(tail.LengthBytes), 0, 8);
                    fs.Write(BitConverter.GetBytes(tail.NewStartBytes), 0, 8);
                }
            }
        }

        /// <summary>
        /// In-memory form of the header; DataStartPosition is the file position of the first data
        /// byte, just after the name, the extent table and any tail table.
        /// </summary>
        private sealed class ImageHeader
        {
            public long DiskBytes;
            public int SectorSize;
            public DateTime CapturedOn;
            public string SourceName = "";
            public List<Extent> Extents = new List<Extent>();
            public long DataStartPosition;
            public bool IsPartitionImage;
            public long PartitionOffset;
            public long PartitionLength;
            public long MinTargetBytes;
            /// <summary>
            /// Null for non-compact images; ReadHeader creates it from the compact flag, and
            /// DeployCore and ReadInfo test it to recognise compact images.
            /// </summary>
            public List<ShrinkTail> Tails;
        }

        /// <summary>
        /// Reads the parts in the order WriteHeader wrote them; a wrong magic, an unsupported
        /// version, an out-of-range count or a short read throws IOException, which the callers
        /// turn into an error result.
        /// </summary>
        private static ImageHeader ReadHeader(FileStream fs)
        {
            byte[] head = new byte[HeaderSize];
            ReadExact(fs, head, HeaderSize);
            for (int i = 0; i < 8; i++)
            {
                if (head[i] != Magic[i]) throw new IOException("Ce fichier n'est pas une image Disk Cloner E-S valide.");
            }
            int version = BitConverter.ToInt32(head, 8);
            // Versions 1 to 3 are accepted; for version 1 the fields from offset 36 on are
            // ignored, so it reads as a whole-disk, non-compact image.
            if (version < 1 || version > 3) throw new IOException("Version de fichier image non prise en charge (" + version + ").");

            var header = new ImageHeader();
            header.DiskBytes = BitConverter.ToInt64(head, 12);
            header.SectorSize = BitConverter.ToInt32(head, 20);
            int extentCount = BitConverter.ToInt32(head, 24);
            header.CapturedOn = new DateTime(BitConverter.ToInt64(head, 28), DateTimeKind.Utc);
            // Bounds the extent table before it is allocated: at most 5,000,000 extents, which is
            // 80,000,000 bytes at 16 bytes each.
            if (extentCount < 0 || extentCount > 5000000) throw new IOException("Fichier image corrompu (nombre de zones invalide).");

            if (version >= 2)
            {
                int flags = BitConverter.ToInt32(head, 36);
                header.IsPartitionImage = (flags & FlagPartitionImage) != 0;
                header.PartitionOffset = BitConverter.ToInt64(head, 40);
                header.PartitionLength = BitConverter.ToInt64(head, 48);
                header.MinTargetBytes = BitConverter.ToInt64(head, 56);
                if ((flags & FlagCompact) != 0) header.Tails = new List<ShrinkTail>();
                if (header.IsPartitionImage)
                {
                    // A partition image must lie inside the recorded disk; for example, a 100 GiB
                    // partition at offset 450 GiB on a 500 GiB disk is rejected.
                    if (header.PartitionOffset < 0 || header.PartitionLength <= 0 ||
                        header.PartitionOffset + header.PartitionLength > header.DiskBytes)
                        throw new IOException("Fichier image corrompu (partition invalide).");
                }
            }
            // Images without a minimum, from version 1 or with a zero field, fall back to the full
            // partition or disk size.
            if (header.MinTargetBytes <= 0) header.MinTargetBytes = header.IsPartitionImage
                ? header.PartitionLength : header.DiskBytes;

            byte[] nameLenBytes = new byte[4];
            ReadExact(fs, nameLenBytes, 4);
            int nameLen = BitConverter.ToInt32(nameLenBytes, 0);
            // Names longer than 1024 UTF-8 bytes are treated as corruption; a length of 0 leaves
            // the default empty name.
            if (nameLen < 0 || nameLen > 1024) throw new IOException("Fichier image corrompu (nom source invalide).");
            if (nameLen > 0)
            {
                byte[] nameBytes = new byte[nameLen];
                ReadExact(fs, nameBytes, nameLen);
                header.SourceName = Encoding.UTF8.GetString(nameBytes);
            }

            byte[] buf = new byte[extentCount * 16];
            ReadExact(fs, buf, buf.Length);
            for (int i = 0; i < extentCount; i++)
            {
                header.Extents.Add(new Extent
                {
                    Offset = BitConverter.ToInt64(buf, i * 16),
                    Length = BitConverter.ToInt64(buf, i * 16 + 8)
                });
            }

            if (header.Tails != null)
            {
                byte[] countBytes = new byte[4];
                ReadExact(fs, countBytes, 4);
                int count = BitConverter.ToInt32(countBytes, 0);
                // At most 64 tails are accepted, each stored as 24 bytes.
                if (count < 0 || count > 64) throw new IOException("Fichier image corrompu (partitions de fin invalides).");
                byte[] tbuf = new byte[count * 24];
                ReadExact(fs, tbuf, tbuf.Length);
                for (int i = 0; i < count; i++)
                {
                    header.Tails.Add(new ShrinkTail
                    {
                        OldStartBytes = BitConverter.ToInt64(tbuf, i * 24),
                        LengthBytes = BitConverter.ToInt64(tbuf, i * 24 + 8),
                        NewStartBytes = BitConverter.ToInt64(tbuf, i * 24 + 16)
                    });
                }
            }

            // The position after all header parts; DeployCore seeks back here after
            // ReadImageLayout has moved the stream.
            header.DataStartPosition = fs.Position;
            return header;
        }

        /// <summary>
        /// Loops because FileStream.Read may return fewer bytes than asked for; reaching the end of
        /// the file first throws.
        /// </summary>
        private static void ReadExact(FileStream fs, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = fs.Read(buf, got, count - got);
                if (n <= 0) throw new IOException("Fichier image incomplet ou corrompu.");
                got += n;
            }
        }

        /// <summary>
        /// Summarises an image without reading its data, apart from the first MiB of disk that is
        /// rebuilt for the partition table. DataBytes is the sum of extent lengths, so it excludes
        /// the header and the trailing hash.
        /// </summary>
        public static ImageInfo ReadInfo(string imagePath)
        {
            using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, Align, false))
            {
                var h = ReadHeader(fs);
                long data = 0;
                foreach (var ext in h.Extents) data += ext.Length;
                var info = new ImageInfo
                {
                    DiskBytes = h.DiskBytes,
                    DataBytes = data,
                    SectorSize = h.SectorSize,
                    CapturedOn = h.CapturedOn.ToLocalTime(),
                    SourceName = h.SourceName,
                    IsPartitionImage = h.IsPartitionImage,
                    PartitionOffset = h.PartitionOffset,
                    PartitionLength = h.PartitionLength,
                    MinTargetBytes = h.MinTargetBytes,
                    IsCompact = h.Tails != null
                };
                // Partition images have no table of their own, so their style and minimum come
                // from the header alone.
                if (!h.IsPartitionImage)
                {
                    try
                    {
                        var layout = ReadImageLayout(fs, h);
                        info.Style = layout.Style;
                        // For whole-disk, non-compact images with a recognised table, the minimum
                        // is recomputed from the table and capped at the disk size; compact images
                        // keep the minimum written at capture.
                        if (layout.Style != "RAW" && h.Tails == null)
                            info.MinTargetBytes = Math.Min(h.DiskBytes, layout.MinTargetBytes);
                    }
                    catch { /* table illisible : taille minimale de l'en-tête conservée */ }
                }
                return info;
            }
        }

        /// <summary>Relit le début de l'image (zones écrites) dans un tampon reconstitué pour en
        /// tirer la table de partitions.</summary>
        private static DiskLayout ReadImageLayout(FileStream fs, ImageHeader h)
        {
            // Rebuilds the first min(1 MiB, DiskBytes) bytes of the disk as captured; ranges not
            // covered by any extent stay zero in the buffer.
            int probe = (int)Math.Min(LayoutProbeBytes, h.DiskBytes);
            byte[] buf = new byte[probe];
            long logical = 0;
            while (logical < probe)
            {
                Extent cur = null;
                long curExtentStart = 0;
                // curExtentStart sums the lengths of the extents listed before the one found,
                // which is where that extent's data begins after DataStartPosition.
                foreach (var ext in h.Extents)
                {
                    if (logical >= ext.Offset && logical < ext.Offset + ext.Length) { cur = ext; break; }
                    curExtentStart += ext.Length;
                }
                if (cur == null)
                {
                    // zone non écrite (nulle) : saut jusqu'à la zone suivante
                    long nextOff = probe;
                    // The jump goes to the nearest extent starting after the current position, or
                    // to the probe end when none does, which ends the loop.
                    foreach (var ext in h.Extents)
                    {
                        if (ext.Offset > logical && ext.Offset < nextOff) nextOff = ext.Offset;
                    }
                    logical = nextOff;
                    continue;
                }
                // Reads up to the end of the extent or of the probe, whichever comes first. For
                // example, extents (0, 64 KiB) and (512 KiB, 4 MiB) fill 0 to 64 KiB from the data
                // start, leave 64 to 512 KiB zero, then fill 512 KiB to 1 MiB from 64 KiB past the
                // data start.
                int want = (int)Math.Min(probe - logical, cur.Offset + cur.Length - logical);
                fs.Seek(h.DataStartPosition + curExtentStart + (logical - cur.Offset), SeekOrigin.Begin);
                int got = 0;
                while (got < want)
                {
                    // A short file ends this read early; the position still advances by want, so
                    // the rest of that range stays zero.
                    int n = fs.Read(buf, (int)logical + got, want - got);
                    if (n <= 0) break;
                    got += n;
                }
                logical += want;
            }
            // DiskLayout parses the table from the rebuilt bytes the same way it would from the
            // source disk.
            using (var ms = new MemoryStream(buf))
                return DiskLayout.Read(ms, h.DiskBytes, h.SectorSize);
        }

        // ---------------- Déploiement ----------------

        public static Task<ImageResult> DeployAsync(string imagePath, DiskInfo target, CloneProgressState state, CancellationToken token)
        {
            // -1 means no destination partition was chosen; DeployCore refuses a partition image
            // in that case.
            return DeployAsync(imagePath, target, -1, state, token);
        }

        public static Task<ImageResult> DeployAsync(string imagePath, DiskInfo target, long targetPartitionOffset,
            CloneProgressState state, CancellationToken token)
        {
            return Task.Run(() =>
            {
                string dstPath = @"\\.\PhysicalDrive" + target.Number;
                return DeployCore(imagePath, dstPath, (long)target.Size, (int)target.LogicalSectorSize,
                    targetPartitionOffset, state, token);
            });
        }

        internal static ImageResult DeployCore(string imagePath, string dstPath, long targetBytes, int targetSectorSize,
            CloneProgressState state, CancellationToken token)
        {
            // Whole-disk variant for tests; -1 means no destination partition.
            return DeployCore(imagePath, dstPath, targetBytes, targetSectorSize, -1, state, token);
        }

        /// <summary>Déploiement bas niveau ; exposée pour les tests sur image.</summary>
        internal static ImageResult DeployCore(string imagePath, string dstPath, long targetBytes, int targetSectorSize,
            long targetPartitionOffset, CloneProgressState state, CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            long totalDone = 0;
            FileStream imgFile = null;
            DiskIo dst = null;
            // Hashes of windows taken from the data as it is written; they are compared with the
            // destination only after all writes and the full-image hash check.
            var samples = new List<Sample>();
            // Set only for compact images: the tail positions chosen for this destination, which
            // are written into its partition table after the data.
            List<ShrinkTail> adaptedTails = null;

            try
            {
                // The reader thread uses this stream alone while the consumer runs; the main
                // thread reads the stored hash only after the reader has been joined.
                imgFile = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, false);
                var h = ReadHeader(imgFile);

                // A raw copy keeps the source's sector-based structures, so a different sector
                // size is refused before anything is written; 0 on either side skips the check.
                if (h.SectorSize > 0 && targetSectorSize > 0 && h.SectorSize != targetSectorSize)
                {
                    return new ImageResult
                    {
                        Success = false,
                        ErrorMessage = "Le disque de destination n'a pas la même taille de secteur ("
                            + targetSectorSize + " octets) que le disque source de l'image ("
                            + h.SectorSize + " octets) : un déploiement brut donnerait un disque illisible."
                    };
                }
                // baseShift moves every disk offset from the image onto the destination, and limit
                // is the first byte that must not be written.
                long baseShift = 0;
                long limit = targetBytes;
                if (h.IsPartitionImage)
                {
                    if (targetPartitionOffset < 0)
                        return new ImageResult { Success = false, ErrorMessage = "Cette image contient une seule partition : choisissez la partition de destination." };
                    // The check is made against the destination disk size: the chosen offset plus
                    // the captured partition length must fit inside it.
                    if (targetPartitionOffset + h.PartitionLength > targetBytes)
                        return new ImageResult { Success = false, ErrorMessage = "La partition de destination est trop petite pour cette image ("
                            + PartitionInfo.FormatBytes((ulong)h.PartitionLength) + " nécessaires)." };
                    // For example, a partition captured at 1 MiB and deployed at 100 MiB gives a
                    // baseShift of 99 MiB and a limit of 100 MiB plus the partition length.
                    baseShift = targetPartitionOffset - h.PartitionOffset;
                    limit = targetPartitionOffset + h.PartitionLength;
                }
                else if (h.Tails != null)
                {
                    // Image compacte : redéployable seulement sur un disque d'au moins la taille annoncée
                    if (targetBytes < h.MinTargetBytes)
                        return new ImageResult { Success = false, ErrorMessage =
                            "Le disque de destination (" + PartitionInfo.FormatBytes((ulong)targetBytes)
                            + ") est trop petit pour cette image : il faut au moins "
                            + PartitionInfo.FormatBytes((ulong)h.MinTargetBytes) + "." };

                    // Les partitions de fin sont réancrées en fin de disque, en remontant depuis
                    // l'extrémité (hors table GPT de secours), alignées sur 1 Mo.
                    var destLayout = ReadImageLayout(imgFile, h);
                    // On GPT the end of the disk holds the backup entries and the backup header,
                    // (EntriesSectors + 1) sectors, which the tails must not overlap; other styles
                    // reserve nothing there.
                    long tableEnd = destLayout.Style == "GPT"
                        ? (destLayout.EntriesSectors + 1L) * h.SectorSize : 0;
                    long floorEnd = (targetBytes - tableEnd) / 1048576L * 1048576L;
                    var adapted = new List<ShrinkTail>();
                    // Walking from the last tail backwards, each gets the highest 1 MiB-aligned
                    // start that still ends at or below the floor. For example, a 200 GiB target
                    // with 512-byte sectors and 32 entry sectors gives tableEnd 16,896 and
                    // floorEnd 214,747,316,224, and a 1 GiB tail then starts at 213,673,574,400.
                    for (int i = h.Tails.Count - 1; i >= 0; i--)
                    {
                        var t = h.Tails[i];
                        long ns = (floorEnd - t.LengthBytes) / 1048576L * 1048576L;
                        // A tail can only move towards the end of the disk; a start below the one
                        // recorded in the image means the destination is too small for it.
                        if (ns < t.NewStartBytes)
                            return new ImageResult { Success = false, ErrorMessage =
                                "Le disque de destination est trop petit pour replacer les partitions de fin de cette image." };
                        // Inserting at 0 keeps adapted in the same order as h.Tails, so adapted[i]
                        // below matches h.Tails[i].
                        adapted.Insert(0, new ShrinkTail { OldStartBytes = t.OldStartBytes,
                            LengthBytes = t.LengthBytes, NewStartBytes = ns });
                        // The next tail, processed earlier in the list, must end at or below this
                        // tail's new start.
                        floorEnd = ns;
                    }
                    // Les données écrites dans les zones des partitions de fin suivent le déplacement
                    foreach (var ext in h.Extents)
                    {
                        // Tail data was captured at the recorded new starts. An extent starting
                        // inside a tail is moved by the same amount as that tail and keeps its
                        // length. This edits h.Extents before the ExtentMapper and the samples are
                        // built from them.
                        for (int i = 0; i < h.Tails.Count; i++)
                        {
                            var t = h.Tails[i];
                            if (ext.Offset >= t.NewStartBytes && ext.Offset < t.NewStartBytes + t.LengthBytes)
                            {
                                ext.Offset = adapted[i].NewStartBytes + (ext.Offset - t.NewStartBytes);
                                break;
                            }
                        }
                    }
                    adaptedTails = adapted;
                }
                else
                {
                    // Destination plus petite : la structure des partitions doit y tenir.
                    if (targetBytes < h.DiskBytes)
                    {
                        // Only smaller destinations are checked; FitMessage returns an empty
                        // string when the table fits and a reason otherwise.
                        var destLayout = ReadImageLayout(imgFile, h);
                        string msg = destLayout.FitMessage(targetBytes);
                        if (msg.Length > 0)
                            return new ImageResult { Success = false, ErrorMessage = msg };
                    }
                }
                // ReadImageLayout may have moved the stream, and the reader thread expects the
                // data to start at the current position.
                imgFile.Seek(h.DataStartPosition, SeekOrigin.Begin);

                dst = DiskIo.Open(dstPath, false, true);

                var mapper = new ExtentMapper(h.Extents);
                long totalLogical = mapper.TotalLogicalBytes;

                // Sélectionner les segments à vérifier
                long chunkCount = (totalLogical + ChunkSize - 1) / ChunkSize;
                // Counted with the reader's fixed 16 MiB slicing; for example, 100 MiB of data
                // gives 7 chunks, the last one 4 MiB long.
                var sampledChunks = SelectChunks(chunkCount);

                var freeChunks = new BlockingCollection<Chunk>(PipelineDepth);
                var filledChunks = new BlockingCollection<Chunk>(PipelineDepth);
                for (int i = 0; i < PipelineDepth; i++) freeChunks.Add(new Chunk());

                Exception readerError = null;
                int stopFlag = 0;

                var reader = new Thread(() =>
                {
                    try
                    {
                        long logicalPos = 0;
                        while (logicalPos < totalLogical)
                        {
                            if (Thread.VolatileRead(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                            if (!freeChunks.TryTake(out var chunk, 200)) continue;
                            // Unlike capture, deployment reads fixed 16 MiB slices of the data
                            // regardless of extent boundaries, so one chunk can cover several
                            // extents; the consumer splits it.
                            int want = (int)Math.Min((long)ChunkSize, totalLogical - logicalPos);
                            int got = ReadFullyFromFileWithRetry(imgFile, chunk.Data, want, token);
                            // A short read means the file ends before the data its extents
                            // declare; the exception ends the reader and is rethrown after the
                            // join.
                            if (got < want) throw new IOException("Fichier image incomplet à la position " + logicalPos + ".");
                            chunk.LogicalOffset = logicalPos;
                            chunk.Length = got;
                            logicalPos += got;
                            bool added = false;
                            while (!added)
                            {
                                if (Thread.VolatileRead(ref stopFlag) != 0 || token.IsCancellationRequested) return;
                                added = filledChunks.TryAdd(chunk, 250);
                            }
                        }
                    }
                    catch (Exception ex) { readerError = ex; }
                    finally { filledChunks.CompleteAdding(); }
                });
                reader.IsBackground = true;
                reader.Priority = ThreadPriority.AboveNormal;
                reader.Start();

                bool cancelled = false;

                // Counts consumed chunks in reader order, matching the indices SelectChunks chose.
                long chunkIndex = 0;
                var hasher = new AsyncHasher(done =>
                {
                    // Retour à l'équipe quand les deux usagers (écriture + somme) ont fini
                    if (Interlocked.Decrement(ref done.Pending) == 0) freeChunks.Add(done);
                }); // SHA-256 sur son propre thread
                try
                {
                    foreach (var chunk in filledChunks.GetConsumingEnumerable())
                    {
                        if (token.IsCancellationRequested) { cancelled = true; break; }
                        // Submitted first so hashing overlaps the disk writes; the same buffer
                        // also feeds the verification samples below.
                        hasher.Submit(chunk);

                        // Zones des extents → disque
                        int pos = 0;
                        // Each pass writes one contiguous piece. For example, a chunk at logical 0
                        // over extents (0, 4 MiB) and (1 GiB, 12 MiB) writes 4 MiB at 0, then 12
                        // MiB at 1 GiB, each shifted by baseShift.
                        while (pos < chunk.Length)
                        {
                            long diskOff; int segLen;
                            // A position with no mapping aborts the deployment with an IOException
                            // instead of skipping those bytes.
                            if (!mapper.TryMap(chunk.LogicalOffset + pos, chunk.Length - pos, out diskOff, out segLen))
                                throw new IOException("Correspondance de zone introuvable pendant le déploiement.");
                            long dstOff = diskOff + baseShift;
                            // Seule la part de la zone qui tient dans la destination est écrite
                            if (dstOff < limit)
                            {
                                // Only the part before limit is written; a piece starting at or
                                // past limit is skipped but still counted, so totalDone and the
                                // hash cover the whole image, and a partition image never writes
                                // past its target range.
                                int writeLen = (int)Math.Min(segLen, limit - dstOff);
                                WriteWithRetry(dst, dstOff, chunk.Data, pos, writeLen, token);
                            }
                            pos += segLen;
                        }

                        // Données source des segments retenus (vérification différée)
                        if (sampledChunks.Contains(chunkIndex))
                            AddSamples(samples, chunk.Data, chunk.LogicalOffset, chunk.Length, h.Extents, baseShift, limit);
                        // The index advances for every chunk, sampled or not. Samples are hashed
                        // from the buffer before it is released back to the pool, using the same
                        // shift and limit as the writes.
                        chunkIndex++;
                        totalDone += chunk.Length;

                        // Le tampon retourne à l'équipe quand les deux usagers (écriture
                        // + somme) l'ont relâché
                        if (Interlocked.Decrement(ref chunk.Pending) == 0) freeChunks.Add(chunk);

                        state.BytesCopied = totalDone;
                        double el = sw.Elapsed.TotalSeconds;
                        if (el > 0.15) state.SpeedMBs = Math.Round((totalDone / 1048576.0) / el, 1);
                    }
                }
                finally
                {
                    // Same shutdown order as capture: stop the reader, join it with a 20 s cap,
                    // then drain the hasher.
                    Thread.VolatileWrite(ref stopFlag, 1);
                    reader.Join(20000);
                    hasher.Stop();
                }

                if (cancelled || token.IsCancellationRequested)
                    return new ImageResult { Success = false, Cancelled = true };
                if (readerError != null) throw readerError;
                // A reader that stopped early without an error leaves fewer bytes consumed than
                // the extents describe.
                if (totalDone != totalLogical)
                    return new ImageResult { Success = false, ErrorMessage = "Le fichier image s'est arrêté avant la fin du déploiement." };

                // Intégrité : la somme de toute l'image est vérifiée (SHA-256)
                byte[] computed = hasher.Finish();
                // The reader leaves the stream just past the data, so the 32-byte digest is read
                // with no seek. The check can only run after every byte has been written, so a
                // missing or different digest fails the deployment without undoing the writes.
                byte[] stored = new byte[32];
                int gotHash = imgFile.Read(stored, 0, 32);
                if (gotHash != 32 || !HashEquals(computed, stored))
                    return new ImageResult { Success = false, ErrorMessage =
                        "L'empreinte du fichier image ne correspond pas : le fichier est corrompu ou incomplet. Le disque n'est pas fiable." };

                // The destination is flushed and closed before verification, which reopens it by
                // path for reading.
                dst.Flush();
                dst.Dispose(); dst = null;
                imgFile.Dispose(); imgFile = null;

                // SmartUsed is inferred from the extents: more than one extent, or a single extent
                // shorter than the disk or partition, means zero ranges were left out at capture.
                long planned = h.IsPartitionImage ? h.PartitionLength : h.DiskBytes;
                var result = new ImageResult
                {
                    Success = true,
                    SmartUsed = h.Extents.Count > 1 || (h.Extents.Count == 1 && h.Extents[0].Length < planned),
                    DiskBytes = planned,
                    PlannedBytes = totalLogical,
                    SkippedBytes = planned - totalLogical,
                    IsPartitionImage = h.IsPartitionImage,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    AverageMBs = sw.Elapsed.TotalSeconds > 0 ? Math.Round((totalDone / 1048576.0) / sw.Elapsed.TotalSeconds, 1) : 0
                };

                // Vérification par relecture des zones échantillonnées et comparaison des empreintes
                if (state != null) { state.Phase = "verify"; state.SpeedMBs = 0; }
                // No verified regions, because there were no samples or none could be read, leaves
                // Verified false without failing the deployment; only readable mismatches fail it.
                int verified = VerifySamples(dstPath, samples, token, out int mismatches, state);
                result.VerifiedRegions = verified;
                result.Verified = verified > 0 && mismatches == 0;

                if (mismatches > 0)
                {
                    result.Success = false;
                    result.ErrorMessage = "La vérification a détecté que " + mismatches
                        + " zone(s) du disque de destination ne correspondent pas aux données envoyées. Le disque n'est pas fiable : essayez un autre câble ou un autre port USB, puis recommencez.";
                    return result;
                }

                // Partition images end here; the steps below act on the partition table of the
                // whole destination disk.
                if (h.IsPartitionImage) return result;

                // The destination's sector size is used when known, otherwise the image's; below
                // 512 the table steps that depend on ss are skipped.
                int ss = targetSectorSize >= 512 ? targetSectorSize : h.SectorSize;
                // Image compacte : les partitions de fin sont replacées dans la table
                bool hasTails = h.Tails != null;
                // Runs before the backup GPT is moved. A failure here fails the deployment,
                // because the tails' data has already been written at their new starts.
                if (adaptedTails != null && ss >= 512)
                {
                    try
                    {
                        using (var tio = DiskIo.Open(dstPath, true, true))
                        using (var ds = new DiskStream(tio, targetBytes))
                        {
                        var tailFix = GptFixer.RemapPartitionStarts(ds, targetBytes, ss, adaptedTails);
                        if (tailFix.Failed)
                        {
                            result.Success = false;
                            result.ErrorMessage = "Les partitions de fin de disque n'ont pas pu être replacées dans la table de partitions : " + tailFix.Message;
                            return result;
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        result.ErrorMessage = "Les partitions de fin de disque n'ont pas pu être replacées dans la table de partitions : " + ex.Message;
                        return result;
                    }
                }
                // Table GPT de secours replacée en fin du disque de destination
                if (targetBytes != h.DiskBytes || hasTails)
                {
                    // Runs when the disk size changed or tails moved; a failure only leaves a
                    // note, and the deployment stays successful.
                    if (ss >= 512)
                    {
                        try
                        {
                            using (var dio = DiskIo.Open(dstPath, true, true))
                            using (var ds = new DiskStream(dio, targetBytes))
                            {
                                var fix = GptFixer.RelocateBackupToEnd(ds, targetBytes, ss, hasTails);
                                result.GptAdapted = fix.Applied;
                                if (fix.Failed) result.GptNote = fix.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.GptNote = "Adaptation de la table GPT impossible : " + ex.Message;
                        }
                    }
                }

                // Destination plus petite : la partition de récupération de fin est déplacée en
                // fin de disque pour ne pas rester enclavée
                if (ss >= 512 && targetBytes < h.DiskBytes && !hasTails)
                {
                    // Only for smaller, non-compact destinations; compact images have already
                    // placed their trailing partitions above.
                    try
                    {
                        using (var fio = DiskIo.Open(dstPath, true, true))
                        using (var ds = new DiskStream(fio, targetBytes))
                        {
                            // A note is kept only when the move was applied or failed; when
                            // nothing needed moving, LayoutNote stays unset.
                            var lay = GptFixer.MoveTrailingRecoveryToEnd(ds, targetBytes, ss);
                            if (lay.Applied || lay.Failed) result.LayoutNote = lay.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.LayoutNote = "Déplacement de la partition de récupération impossible : " + ex.Message;
                    }
                }

                // Nouveaux GUID de disque et de partitions pour la copie
                int idSs = targetSectorSize >= 512 ? targetSectorSize : h.SectorSize;
                // Runs on every whole-disk deployment with a usable sector size, so the copy gets
                // new disk and partition GUIDs; a failure is reported only in IdentityNote.
                if (idSs >= 512)
                {
                    try
                    {
                        using (var io = DiskIo.Open(dstPath, true, true))
                        using (var ds = new DiskStream(io, targetBytes))
                        {
                            IdentityResult id = GptFixer.RegenerateIdentity(ds, targetBytes, idSs);
                            result.Identity = id;
                            result.IdentityRegenerated = id.Applied;
                            if (id.Failed) result.IdentityNote = id.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.IdentityNote = "Renouvellement de l'identité du disque impossible : " + ex.Message;
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from a write, a read or verification ends the deployment as
                // cancelled.
                return new ImageResult { Success = false, Cancelled = true };
            }
            catch (Exception ex)
            {
                return new ImageResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // Handles still open after an early return or an exception are closed here; errors
                // on close are ignored.
                if (dst != null) { try { dst.Dispose(); } catch { } }
                if (imgFile != null) { try { imgFile.Dispose(); } catch { } }
            }
        }

        // ---------------- Vérification par empreintes ----------------

        private sealed class Sample
        {
            public long DiskOffset;
            public int Length;
            public byte[] Hash;
        }

        /// <summary>
        /// Spreads VerifyChunkTarget indices evenly from the first chunk to the last. For example,
        /// 1,000 chunks give round(k × 999 / 47) for k = 0 to 47, that is 0, 21, 43 and so on up to
        /// 999. With 48 or fewer chunks all are chosen, and zero chunks give an empty set.
        /// </summary>
        private static HashSet<long> SelectChunks(long chunkCount)
        {
            var set = new HashSet<long>();
            if (chunkCount <= 0) return set;
            if (chunkCount <= VerifyChunkTarget)
            {
                for (long i = 0; i < chunkCount; i++) set.Add(i);
                return set;
            }

            for (int k = 0; k < VerifyChunkTarget; k++)
            {
                long idx = (long)Math.Round((double)k * (chunkCount - 1) / (double)(VerifyChunkTarget - 1));
                set.Add(idx);
            }

            set.Add(0);
            set.Add(chunkCount - 1);
            return set;
        }

        /// <summary>Extrait l'empreinte de début et de fin d'un segment chargé en mémoire. Les
        /// lectures sont ancrées et bornées à la longueur du segment, de façon à ne jamais
        /// sortir de l'intervalle logique couvert par <paramref name="data"/>.</summary>
        private static void AddSamples(List<Sample> samples, byte[] data, long chunkLogicalStart, int chunkLen, List<Extent> extents)
        {
            // No shift and a limit of long.MaxValue, so only the extent checks in AddSample can
            // drop a window.
            AddSamples(samples, data, chunkLogicalStart, chunkLen, extents, 0, long.MaxValue);
        }

        /// <summary>
        /// Takes a start window and an end window per chunk, both on 4 KiB boundaries of the
        /// logical stream and at most 1 MiB long.
        /// </summary>
        private static void AddSamples(List<Sample> samples, byte[] data, long chunkLogicalStart, int chunkLen,
            List<Extent> extents, long shift, long writeLimit)
        {
            long logicalEnd = chunkLogicalStart + chunkLen;
            long alignedEnd = logicalEnd - (logicalEnd % 4096L);

            long aligned = chunkLogicalStart;
            // Rounds the start up to 4 KiB; for example, a chunk at logical 10,000 starts its
            // first window at 12,288.
            if ((aligned % 4096) != 0) aligned += 4096 - (aligned % 4096);
            long len1 = Math.Min((long)VerifyRegionSize, alignedEnd - aligned);
            // The length is rounded down to 4 KiB as well; a chunk with less than one aligned 4
            // KiB block gets no start window.
            len1 -= len1 % 4096;
            if (len1 > 0)
            {
                AddSample(samples, data, chunkLogicalStart, aligned, (int)len1, extents, shift, writeLimit);
            }

            // Fenêtre de fin limitée à 1 Mo, alignée sur le secteur 4 Kio, distincte et disjointe de
            // la fenêtre de début : segments très courts exclus pour éviter les recouvrements
            long endPos = Math.Max(aligned, alignedEnd - (long)VerifyRegionSize);
            endPos -= endPos % 4096;
            if (endPos < aligned) endPos = aligned;
            long len2 = alignedEnd - endPos;
            // The end window is kept only if it starts where the first ends or later. At logical
            // 0, a 16 MiB chunk gives 0 to 1 MiB and 15 to 16 MiB, and a 2 MiB chunk gives 0 to 1
            // MiB and 1 to 2 MiB. A 1.5 MiB chunk gives only 0 to 1 MiB, since its end window
            // would start at 512 KiB.
            if (len2 > 0 && endPos >= aligned + Math.Max(len1, 0))
            {
                AddSample(samples, data, chunkLogicalStart, endPos, (int)len2, extents, shift, writeLimit);
            }
        }

        /// <summary>Version sans état du mappage logique/disque, utilisée lorsque les données du
        /// tampon sont déjà en mémoire.</summary>
        private static bool MapOffsetStateless(List<Extent> extents, long logicalPos, int desiredLen,
            out long diskOffset, out int len)
        {
            // Walks the extents in list order, treating each one as the next Length bytes of the
            // stream. For example, extents (0, 4 MiB) and (1 GiB, 12 MiB) map logical 5 MiB to
            // disk 1 GiB + 1 MiB, with len capped at the 11 MiB left in that extent.
            long logBase = 0;
            foreach (var ext in extents)
            {
                if (logicalPos < logBase + ext.Length)
                {
                    long rel = logicalPos - logBase;
                    diskOffset = ext.Offset + rel;
                    len = (int)Math.Min(desiredLen, ext.Length - rel);
                    return true;
                }
                logBase += ext.Length;
            }
            // Positions past the last extent return false with both outputs zero.
            diskOffset = 0; len = 0;
            return false;
        }

        private static void AddSample(List<Sample> samples, byte[] data, long chunkStart, long logicalStart,
            int length, List<Extent> extents, long shift, long writeLimit)
        {
            long diskOff;
            int segLen;
            if (!MapOffsetStateless(extents, logicalStart, length, out diskOff, out segLen))
            { return; }
            // A window that crosses an extent end would not be contiguous on disk, so it is
            // dropped rather than split.
            if (segLen < length) return;
            long target = diskOff + shift;
            // Pas d'échantillon de vérification sur les octets hors de la zone écrite :
            // ils ne sont pas écrits par le déploiement
            if (target < 0 || target + length > writeLimit) return;

            // Offset of the window inside the chunk buffer. The hash is taken from memory, so
            // verification compares the disk against the bytes that were sent to it.
            int rel = (int)(logicalStart - chunkStart);
            byte[] h;
            using (var sha = SHA256.Create())
                h = sha.ComputeHash(data, rel, length);

            samples.Add(new Sample { DiskOffset = target, Length = length, Hash = h });
        }

        /// <summary>
        /// Counts matching windows. A window read in full but with the wrong hash on both attempts
        /// counts as a mismatch; one that cannot be read in full on either attempt counts as
        /// neither.
        /// </summary>
        private static int VerifySamples(string dstPath, List<Sample> samples, CancellationToken token, out int mismatches, CloneProgressState state)
        {
            mismatches = 0;
            if (state != null)
            {
                state.VerifyTotal = samples.Count;
                state.VerifyDone = 0;
            }
            if (samples.Count == 0) return 0;
            int verified = 0;
            try
            {
                // The destination is reopened for this pass, and each sample is read into a fresh
                // buffer of its own length.
                using (var io = DiskIo.Open(dstPath, true, false))
                using (var sha = SHA256.Create())
                {
                    foreach (var s in samples)
                    {
                        token.ThrowIfCancellationRequested();
                        var data = new byte[s.Length];

                        // Deux lectures au plus : la première peut échouer ou renvoyer des données
                        // pas encore à jour ; la seconde est faite après une courte pause.
                        bool ok = false;
                        bool readable = false;
                        for (int attempt = 0; attempt < ReReadAttempts && !ok; attempt++)
                        {
                            try
                            {
                                int n = io.Read(s.DiskOffset, data, s.Length);
                                // A short read does not count as readable; the loop moves on to
                                // the pause and the second attempt.
                                if (n != s.Length) continue;
                                readable = true;
                                ok = HashEquals(sha.ComputeHash(data), s.Hash);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception) { }

                            // The pause follows only a failed first attempt; after the second
                            // attempt the sample is settled either way.
                            if (!ok && attempt == 0) Thread.Sleep(ReReadDelayMs);
                        }
                        if (ok) verified++;
                        else if (readable) mismatches++;
                        if (state != null) state.VerifyDone++;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* vérification interrompue : seules les zones déjà vérifiées comptent */ }
            // An unexpected error ends verification early; the count so far is returned, and the
            // remaining samples count as neither verified nor mismatched.
            return verified;
        }

        /// <summary>
        /// Compares byte by byte and returns at the first difference; arrays of different lengths
        /// never match.
        /// </summary>
        private static bool HashEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Keeps reading until count bytes arrive or the file ends, checking cancellation between
        /// reads; it returns the count obtained and leaves the caller to treat a short result as an
        /// error.
        /// </summary>
        private static int ReadFullyFromFileWithRetry(FileStream fs, byte[] buf, int count, CancellationToken token)
        {
            int got = 0;
            while (got < count)
            {
                token.ThrowIfCancellationRequested();
                int n = fs.Read(buf, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        /// <summary>
        /// Tries the write up to 7 times. After each of the first six failures it waits 250 ms
        /// times the attempt number (250, 500 and so on up to 1,500 ms, 5.25 s in all), and the
        /// seventh failure is rethrown. Cancellation is checked before each try.
        /// </summary>
        private static void WriteWithRetry(DiskIo io, long offset, byte[] buf, int bufOffset, int count, CancellationToken token)
        {
            int attempts = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    io.Write(offset, buf, bufOffset, count);
                    return;
                }
                catch (Exception)
                {
                    attempts++;
                    if (attempts > MaxRetries) throw;
                    Thread.Sleep(250 * attempts);
                }
            }
        }
    }
}
