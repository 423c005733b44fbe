using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DiskCloner.Recovery;
using DiskCloner.Repair;

namespace DiskCloner.Rescue
{
    /// <summary>
    /// The WRITING side of a file rescue: a whole physical disk behind
    /// <see cref="ResilientWriter"/>, so a failing destination write can
    /// reconnect instead of ending the rescue. When allowed, a reconnection
    /// reopens only the same disk number proven to be the same hardware
    /// (see <see cref="CloneEngine.SameTargetDisk"/>), taken offline first.
    /// </summary>
    internal sealed class DiskRescueTarget : IRescueTarget
    {
        readonly ResilientWriter _wr;
        readonly CancellationToken _token;
        readonly string _loc;

        public DiskRescueTarget(DiskInfo dst, CancellationToken token, Action<string> note, bool allowReopen, uint sourceNumber)
        {
            if (dst == null) throw new ArgumentNullException("dst");
            if (dst.IsProtected) throw new InvalidOperationException("Refus : le disque de destination est le disque du système.");
            _token = token;
            string path = @"\\.\PhysicalDrive" + dst.Number;
            _loc = "Disque " + dst.Number;
            // The destination may never be the source disk.
            uint number = dst.Number;
            // Source and destination are compared by disk number only, both here and again on
            // every reopen.
            if (dst.Number == sourceNumber) throw new InvalidOperationException(
                "Refus : la destination et la source portent le même numéro de disque.");
            var reopen = new Func<DiskIo>(delegate
            {
                if (number == sourceNumber) return null;
                DiskInfo live = null;
                // If several disks report this number, the last one listed is used.
                foreach (var d in DiskService.GetDisks()) if (d.Number == number) live = d;
                // A reopen returns null (no reconnection) unless the disk now at this number is
                // proven to be the same hardware as the original destination.
                if (live == null || !CloneEngine.SameTargetDisk(dst, live)) return null;
                // Failing to take the disk offline does not stop the reopen.
                try { DiskService.SetOffline(number, true); }
                catch (System.Management.ManagementException) { }
                catch (InvalidOperationException) { }
                return DiskIo.Open(path, false, true);
            });
            // When reopening is not allowed, the writer gets no reopen function.
            _wr = new ResilientWriter(DiskIo.Open(path, false, true), allowReopen ? reopen : null, 600d);
            _wr.Note = note;
        }

        public string Location { get { return _loc; } }

        public void WriteAt(long offset, byte[] buffer, int bufferOffset, int count)
        {
            // ResilientWriter takes whole buffers: for a partial view, stage it.
            byte[] payload = buffer;
            // With offset 0 the caller's buffer is passed as is, and count may be shorter than the
            // buffer.
            if (bufferOffset != 0)
            {
                payload = new byte[count];
                Buffer.BlockCopy(buffer, bufferOffset, payload, 0, count);
            }
            try { _wr.Write(offset, payload, count, _token); }
            catch (IOException io) { throw new RescueTargetFailure(io.Message, io); }
        }

        public void FlushToDisk() { try { _wr.Flush(); } catch (IOException io) { throw new RescueTargetFailure(io.Message, io); } }

        public void Dispose() { _wr.Dispose(); }

        /// <summary>Gives the copy a new disk identity, written through its
        /// own handle on the destination disk.</summary>
        public static IdentityResult RenewIdentity(DiskInfo dst, long clonedBytes, int sectorSize)
        {
            // This handle is separate from any rescue writer and is closed before returning.
            using (var io = DiskIo.Open(@"\\.\PhysicalDrive" + dst.Number, true, true))
            using (var stream = new DiskStream(io, clonedBytes))
                return GptFixer.RegenerateIdentity(stream, clonedBytes, sectorSize);
        }
    }

    /// <summary>What must be settled before a rescue is armed: any refusal
    /// blocks it, warnings do not.</summary>
    public sealed class RescueGuardResult
    {
        /// <summary>
        /// With no refusals the rescue is allowed, whatever the warnings.
        /// </summary>
        public bool Allowed { get { return Refusals.Count == 0; } }
        public List<string> Refusals = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}
