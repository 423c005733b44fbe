using System;
using System.Globalization;

namespace DiskCloner.Rescue
{
    /// <summary>
    /// Pauses intense passes while a disk is too hot, so the pass does not itself make the disk
    /// worse. Hysteresis avoids rapid on-off cycling near the threshold. Pure, so it can be tested
    /// without a disk or a clock.
    /// </summary>
    public sealed class ThermalGate
    {
        public readonly double PauseAt;
        public readonly double ResumeAt;
        public readonly bool Enabled;
        readonly Func<double?> _read;
        readonly Func<DateTime> _now;

        bool _paused;
        DateTime _last = DateTime.MinValue;
        int _failStreak;

        public double? LastTemp { get; private set; }
        public bool EverRead { get; private set; }
        public int PauseCount { get; private set; }
        public int ReadFailures { get; private set; }

        public ThermalGate(string kind, bool enabled, Func<double?> readTemp, Func<DateTime> now)
        {
            Enabled = enabled;
            bool flash = kind == "SSD" || kind == "NVMe";
            // Flash disks pause at 70 and resume at 60; other disks pause at 55 and resume at 45.
            // Kind is matched exactly, so any other spelling gets the lower limits.
            PauseAt = flash ? 70 : 55;
            ResumeAt = flash ? 60 : 45;
            _read = readTemp;
            // The default clock is UTC. _last starts at MinValue, so the first Check reads at
            // once.
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>Returns the reason while paused, otherwise null. Reads at most every 10 seconds.</summary>
        public string Check()
        {
            if (!Enabled || _read == null) return null;
            var now = _now();
            // If the clock goes backwards the difference is negative, and no new reading happens
            // until it passes _last + 10 s again.
            if ((now - _last).TotalSeconds >= 10)
            {
                _last = now;
                double? t = null;
                try { t = _read(); }
                catch (Exception) { t = null; }  // a failed read must never stop a rescue
                // Readings at or below 0, or at or above 120, count as misses and keep the
                // previous value.
                if (t.HasValue && t.Value > 0 && t.Value < 120)
                {
                    LastTemp = t;
                    EverRead = true;
                    _failStreak = 0;
                }
                else
                {
                    ReadFailures++;
                    // Three misses in a row, and the disk must not be left paused on an old reading:
                    // an absent high reading would otherwise hold the pause forever.
                    if (++_failStreak >= 3)
                    {
                        LastTemp = null;
                        _paused = false;
                    }
                }
            }
            // With no valid reading there is never a pause.
            if (LastTemp == null) return null;
            double temp = LastTemp.Value;
            // PauseCount counts entries into a pause, not checks. On a flash disk, 72 pauses, 65
            // keeps the pause and 60 resumes.
            if (!_paused && temp >= PauseAt)
            {
                _paused = true;
                PauseCount++;
            }
            else if (_paused && temp <= ResumeAt)
            {
                _paused = false;
            }
            if (!_paused) return null;
            return "Pause : le disque est à " + temp.ToString("0", CultureInfo.GetCultureInfo("fr-CA")) +
                   " °C. Reprise dès " + ResumeAt.ToString("0") + " °C.";
        }
    }
}
