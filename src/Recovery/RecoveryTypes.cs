/*
 * Contracts for a rescue copy: a read-only source, a write target, a saved text map, a resolver
 * from paths to disk numbers and a check for known unreadable spans, along with status enums.
 */
using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    public enum ContentStatus { Unknown, Complete, Partial, Hypothesis, EncryptionRequired }

    public interface IDiskResolver
    {
        bool TryResolve(string path, out List<int> disks, out string why);
    }

    public interface IKnownUnreadable
    {
        bool OverlapsUnreadable(long offset, long length);
    }

    public interface IMapStore
    {
        string ReadMap();
        void WriteMap(string text);
        string Location { get; }
    }

    public interface IReadOnlySource : IDisposable
    {
        SourceIdentity Identity { get; }
        long Length { get; }
        int SectorSize { get; }
        ReadResult Read(long offset, byte[] buffer, int bufferOffset, int count);
        /// <summary>
        /// Offers two ways to read. Read returns a ReadResult, while TryReadBlock reports failure
        /// as false together with an error text.
        /// </summary>
        bool TryReadBlock(long offset, byte[] buffer, int bufferOffset, int count, out string error);
    }

    public interface IRescueTarget : IDisposable
    {
        void WriteAt(long offset, byte[] buffer, int bufferOffset, int count);
        void FlushToDisk();
        string Location { get; }
    }

    public enum JpegVerdict { Verified, Damaged, Inconclusive }

    public enum MetadataStatus { Unknown, Proven, Orphan, Generated, Hypothesis }

    public enum PartitionConfidence { Confirmed, Probable }

    /// <summary>
    /// Read status of each range, from NotTried through Deferred.
    /// </summary>
    public enum RangeState { NotTried, Read, Partial, Error, Deferred }
}
