namespace DiskCloner
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using static DiskCloner.BitLockerFixer;

    // Repair (decrypt) BitLocker partitions (in-process).
    public static partial class Program
    {
        // Decrypt the protected partitions: start decryption on each (via BitLocker WMI), then poll
        // until they are all fully decrypted (the lock padlock disappears from Explorer).
        static async Task<List<string>> StartDecryptAll(List<BlVolume> todo)
        {
            var tasks = new List<Task<string>>();
            foreach (var v in todo)
            {
                var letter = v.Letter;
                tasks.Add(Task.Run(() =>
                {
                    var failed = Backend.StartDecrypt(letter);
                    return failed == null ? null : letter + " " + failed;
                }));
            }
            var results = await Task.WhenAll(tasks.ToArray());
            return results.Where(r => r != null).ToList();
        }
    }
}
