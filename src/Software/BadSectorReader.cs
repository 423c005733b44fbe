using System;
using System.Collections.Generic;
using System.IO;

namespace DiskCloner
{
    public delegate int DiskReadFunc(long offset, byte[] buffer, int bufferOffset, int count);

    /// <summary>Une plage d'octets non lisibles même après plusieurs tentatives.</summary>
    public sealed class BadRegion
    {
        public long Offset;
        public long Length;
    }

    /// <summary>
    /// Lecture robuste type ddrescue : réduit les blocs illisibles jusqu'au secteur, tolère les erreurs,
    /// comble les trous par des zéros et consigne les plages inaccessibles.
    /// </summary>
    public static class BadSectorReader
    {
        public const int MinGranularity = 512;

        /// <summary>Lecture tolérante : la position lue est aussi celle qui est consignée.</summary>
        internal static void ReadTolerant(DiskIo io, long offset, byte[] buffer, int bufferOffset, int count,
            int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            ReadTolerant(io.Read, offset, offset, buffer, bufferOffset, count, maxRetries, token, badRegions);
        }

        internal static void ReadTolerant(DiskIo io, long ioOffset, long reportOffset, byte[] buffer,
            int bufferOffset, int count, int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            ReadTolerant(io.Read, ioOffset, reportOffset, buffer, bufferOffset, count, maxRetries, token, badRegions);
        }

        /// <summary>
        /// Lecture à deux positions : <paramref name="ioOffset"/> = où viennent les données,
        /// <paramref name="reportOffset"/> = position du bloc sur le volume virtuel
        /// (c'est elle qui est consignée dans la bad list).
        /// </summary>
        public static void ReadTolerant(DiskReadFunc read, long ioOffset, long reportOffset, byte[] buffer,
            int bufferOffset, int count, int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            token.ThrowIfCancellationRequested();
            int attempts = 0;
            while (true)
            {
                try
                {
                    int n = read(ioOffset, buffer, bufferOffset, count);
                    if (n == count) return;
                    throw new IOException("Lecture incomplète (" + n + "/" + count + " octets) à la position " + ioOffset + ".");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    attempts++;
                    if (attempts <= maxRetries)
                    {
                        System.Threading.Thread.Sleep(200 * attempts);
                        continue;
                    }
                    break;
                }
            }

            if (count > MinGranularity)
            {
                // Réduction de la granularité : on coupe en deux (aligné sur les secteurs).
                int half = AlignDown(count / 2, MinGranularity);
                if (half <= 0) half = MinGranularity;
                if (half >= count) half = count - MinGranularity;
                int rest = count - half;
                ReadTolerant(read, ioOffset, reportOffset, buffer, bufferOffset, half, maxRetries, token, badRegions);
                ReadTolerant(read, ioOffset + half, reportOffset + half, buffer, bufferOffset + half, rest, maxRetries, token, badRegions);
                return;
            }

            // Secteur(s) réellement inaccessible(s) : zéros + consignation.
            Array.Clear(buffer, bufferOffset, count);
            lock (badRegions)
            {
                if (badRegions.Count > 0)
                {
                    BadRegion last = badRegions[badRegions.Count - 1];
                    if (last.Offset + last.Length == reportOffset)
                    {
                        last.Length += count;
                        return;
                    }
                }
                badRegions.Add(new BadRegion { Offset = reportOffset, Length = count });
            }
        }

        private static int AlignDown(int value, int align)
        {
            return (value / align) * align;
        }
    }
}
