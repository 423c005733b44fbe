/*
 * Shared enums, a disk-read delegate, sets of string keys and a BitLocker backend contract, all
 * used across the DiskCloner namespaces.
 */
using System.Collections.Generic;

namespace DiskCloner
{
    public enum ActState { Queued, Running, Done, Failed, Cancelled }

    /// <summary>
    /// Callback shape for reading count bytes at a byte offset on a disk into buffer, starting at
    /// bufferOffset, and returning an int result.
    /// </summary>
    public delegate int DiskReadFunc(long offset, byte[] buffer, int bufferOffset, int count);

    /// <summary>
    /// String keys that name repair actions, kept as const strings rather than as an enum.
    /// </summary>
    public static class Fix
    {
        public const string Chkdsk = "chkdsk";
        public const string Sfc = "sfc";
        public const string DismRestore = "dism-restore";
        public const string RevertPending = "revert-pending";
        public const string Boot = "boot";
        public const string Storage = "storage";
        public const string CrashCfg = "crashcfg";
        public const string RegBack = "regback";
        public const string Drivers = "drivers";
        public const string Packages = "packages";
        public const string DiskHealth = "diskhealth";
        public const string Memory = "memory";
        public const string Hibernation = "hibernation";
    }

    public enum HealthLevel { Unknown, Good, Warning, Critical }

    /// <summary>
    /// Abstracts BitLocker operations on volumes addressed by drive letter. Unlock and StartDecrypt
    /// return strings, and LastError exposes an error text.
    /// </summary>
    public interface IBitLockerBackend
    {
        List<BlVolume> Scan();
        string LastError { get; }
        BlVolume Query(string letter);
        string Unlock(string letter, string secret);
        string StartDecrypt(string letter);
    }

    /// <summary>
    /// String keys for the PC-care categories, from cleanup through dashboard.
    /// </summary>
    public static class PcCareCat
    {
        public const string Cleanup = "cleanup";
        public const string Startup = "startup";
        public const string Security = "security";
        public const string Programs = "programs";
        public const string Hardware = "hardware";
        public const string Dashboard = "dashboard";
    }
}
