using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DiskCloner.Recovery
{
    /// <summary>Reglages d'un sauvetage. Par defaut : disque fragile (on s'eloigne vite des zones abimees).</summary>
    public sealed class AcquisitionOptions
    {
        /// <summary>Disque dur fragile : apres une erreur en passe A, le saut grandit pour quitter la zone abimee.</summary>
        public bool FragileHdd = true;
        public int BlockBytes = 1048576;
        /// <summary>Nombre de passes D (nouvelles tentatives secteur par secteur).</summary>
        public int Retries = 1;
        /// <summary>Passes B et D alternees : une zone est aussi abordee par sa fin.</summary>
        public bool AlternateDirection = true;
        /// <summary>Une passe D supplementaire, meme sur un sauvetage deja termine.</summary>
        public bool ExtraPass;
        /// <summary>Nombre de cases de la carte envoyees avec l'avancement (0 : aucune).</summary>
        public int MapCells;
        /// <summary>En fin de sauvetage, ecrire des zeros sur la destination a la place des zones illisibles.</summary>
        public bool ZeroFillUnread;
        /// <summary>Reprise demandee : sans carte existante, le sauvetage est refuse.</summary>
        public bool RequireExistingMap;
        /// <summary>Raison d'une pause (temperature, pause demandee), ou null/vide pour continuer.</summary>
        public Func<string> PauseCheck;

        /// <summary>Source saine ou SSD : grands blocs, une seule passe de reprise, toujours vers l'avant.</summary>
        public static AcquisitionOptions ForStableSource()
        {
            return new AcquisitionOptions { FragileHdd = false, BlockBytes = 8 << 20, Retries = 1, AlternateDirection = false };
        }
    }

    public sealed class AcquisitionProgress
    {
        /// <summary>"A", "B", "C", "D1"..., "FIN".</summary>
        public string Pass = "A";
        public long ReadBytes;
        public long ErrorBytes;
        public long TotalBytes;
        public TimeSpan Elapsed;
        public double BytesPerSecond;
        /// <summary>Etat de chaque case de la carte (valeurs de RangeState), ou null.</summary>
        public byte[] Cells;
        public string PauseReason = "";
    }

    public sealed class AcquisitionResult
    {
        public bool Completed;
        public bool Cancelled;
        public string StopReason = "";
        public string FinalPass = "";
        public long ReadBytes;
        public long ErrorBytes;
        public AcquisitionMap Map;
    }

    /// <summary>
    /// Sauvetage d'une source abimee, a la maniere de ddrescue : A copie rapide par blocs en sautant ce qui
    /// resiste ; B remplit les zones sautees ; C isole secteur par secteur les blocs encore en echec ; D retente
    /// les secteurs illisibles. La carte (.carte.txt) est enregistree regulierement et a chaque arret : un
    /// sauvetage mis en pause reprend a l'endroit exact. La source n'est que lue.
    /// </summary>
    public static class AcquisitionEngine
    {
        private const int SaveEveryMs = 5000, ReportEveryMs = 250;

        /// <summary>Sauvetage vers un fichier image sous une destination verifiee, carte a cote (image.carte.txt).</summary>
        public static AcquisitionResult Run(IReadOnlySource src, VerifiedDestination dest, string name, AcquisitionOptions opts,
            CancellationToken token, Action<AcquisitionProgress> progress)
        {
            var store = new FileMapStore(dest, name + ".carte.txt");
            return RunCore(src, store, "IMAGE|" + dest.Resolve(name), delegate(bool resume)
            {
                return new ImageRescueTarget(DestinationFile.OpenImage(dest, name, src.Length, resume));
            }, opts, token, progress);
        }

        /// <summary>Sauvetage vers la cible qu'ouvre openTarget (argument : reprise d'une copie existante).</summary>
        public static AcquisitionResult RunCore(IReadOnlySource src, IMapStore store, string destKey, Func<bool, IRescueTarget> openTarget,
            AcquisitionOptions opts, CancellationToken token, Action<AcquisitionProgress> progress)
        {
            string text = store.ReadMap();
            string marker = "A";
            AcquisitionMap map;
            if (text != null)
            {
                SourceIdentity id; string key, why;
                map = AcquisitionMap.Parse(text, out id, out key, out marker);
                if (!id.SameAs(src.Identity, out why))
                    throw new InvalidOperationException("La carte de sauvetage « " + store.Location + " » a ete faite sur une autre source (" + why + ") : reprise refusee.");
                if (key != destKey)
                    throw new InvalidOperationException("La carte de sauvetage « " + store.Location + " » a ete faite vers une autre destination : reprise refusee.");
            }
            else if (opts.RequireExistingMap)
                throw new InvalidOperationException("Reprise impossible : la carte de sauvetage « " + store.Location + " » est introuvable.");
            else map = new AcquisitionMap(src.Length);

            var run = new Job { Src = src, Store = store, Key = destKey, Opts = opts, Token = token, Progress = progress, Map = map };
            run.Result.Map = map;
            using (run.Target = openTarget(text != null))
            {
                bool finished = marker == "FIN";
                try
                {
                    if (!finished)
                    {
                        run.Pass("A"); run.Blocks(RangeState.NotTried, RangeState.Read, RangeState.Deferred, false);
                        run.Pass("B"); run.Blocks(RangeState.Deferred, RangeState.Read, RangeState.Partial, opts.AlternateDirection);
                        run.Pass("C"); run.Sectors(RangeState.Partial, false);
                        int first = marker.StartsWith("D") ? Math.Max(1, ParseInt(marker.Substring(1))) : 1;
                        for (int k = first; k <= opts.Retries; k++) { run.Pass("D" + k); run.Sectors(RangeState.Error, opts.AlternateDirection && k % 2 == 1); }
                    }
                    if (opts.ExtraPass) { run.Pass("D" + (opts.Retries + 1)); run.Sectors(RangeState.Error, opts.AlternateDirection); }
                    if (opts.ZeroFillUnread) run.ZeroFill();
                    run.Target.FlushToDisk();
                    run.Pass("FIN");
                    run.Result.Completed = true;
                }
                catch (StopException s) { run.Result.StopReason = s.Message; run.Result.Cancelled = true; }
                catch (Exception ex) when (ex is RescueTargetFailure || ex is IOException || ex is UnauthorizedAccessException)
                {
                    run.Result.StopReason = "Ecriture impossible sur la destination (" + run.Target.Location + ") : " + ex.Message
                        + ". La carte est enregistree : le sauvetage pourra reprendre.";
                }
                finally
                {
                    run.Result.FinalPass = run.Current;
                    run.Result.ReadBytes = map.Bytes(RangeState.Read);
                    run.Result.ErrorBytes = map.Bytes(RangeState.Error);
                    run.Save();
                    run.Report(true, "");
                }
            }
            return run.Result;
        }

        private static int ParseInt(string s) { int n; return int.TryParse(s, out n) ? n : 1; }

        private sealed class StopException : Exception { public StopException(string m) : base(m) { } }

        private sealed class Job
        {
            public IReadOnlySource Src; public IMapStore Store; public string Key; public AcquisitionOptions Opts;
            public CancellationToken Token; public Action<AcquisitionProgress> Progress; public AcquisitionMap Map;
            public IRescueTarget Target;
            public readonly AcquisitionResult Result = new AcquisitionResult();
            public string Current = "A";
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private long _done, _lastSave, _lastReport = -ReportEveryMs;

            public void Pass(string pass) { Current = pass; Save(); Report(true, ""); }

            // Passes A et B : blocs entiers ; reussi -> ok, echec -> fail (A, disque fragile : saut croissant).
            public void Blocks(RangeState from, RangeState ok, RangeState fail, bool backward)
            {
                int sector = Math.Max(512, Src.SectorSize);
                int block = Math.Max(sector, Opts.BlockBytes / sector * sector);
                var buf = new byte[block];
                var ranges = Map.Snapshot(from);
                if (backward) ranges.Reverse();
                foreach (MapRange r in ranges)
                {
                    long skip = block;
                    for (long done = 0; done < r.Length; )
                    {
                        int n = (int)Math.Min(block, r.Length - done);
                        long at = backward ? r.End - done - n : r.Offset + done;
                        if (ReadInto(at, buf, n)) { Map.Set(at, n, ok); skip = block; }
                        else
                        {
                            Map.Set(at, n, fail);
                            if (Opts.FragileHdd && from == RangeState.NotTried)
                            {
                                // s'eloigner de la zone abimee : la suite est laissee a la passe B
                                long extra = Math.Min(skip, r.Length - done - n) / sector * sector;
                                Map.Set(backward ? at - extra : at + n, extra, fail);
                                done += extra;
                                skip = Math.Min(skip * 2, Math.Max(block, Src.Length / 1000 / sector * sector));
                            }
                        }
                        done += n;
                        Tick(n);
                    }
                }
            }

            // Passes C et D : secteur par secteur ; reussi -> lu, echec -> illisible.
            public void Sectors(RangeState from, bool backward)
            {
                int sector = Math.Max(512, Src.SectorSize);
                var buf = new byte[sector];
                var ranges = Map.Snapshot(from);
                if (backward) ranges.Reverse();
                foreach (MapRange r in ranges)
                    for (long done = 0; done < r.Length; )
                    {
                        int n = (int)Math.Min(sector, r.Length - done);
                        long at = backward ? r.End - done - n : r.Offset + done;
                        Map.Set(at, n, ReadInto(at, buf, n) ? RangeState.Read : RangeState.Error);
                        done += n;
                        Tick(n);
                    }
            }

            public void ZeroFill()
            {
                foreach (MapRange r in Map.Snapshot(RangeState.Error))
                {
                    var zeros = new byte[(int)Math.Min(r.Length, 1 << 20)];
                    for (long done = 0; done < r.Length; done += zeros.Length)
                        Target.WriteAt(r.Offset + done, zeros, 0, (int)Math.Min(zeros.Length, r.Length - done));
                }
            }

            private bool ReadInto(long at, byte[] buf, int n)
            {
                string error;
                if (!Src.TryReadBlock(at, buf, 0, n, out error)) return false;
                Target.WriteAt(at, buf, 0, n);
                return true;
            }

            // Entre deux lectures : arret demande, pause (temperature, pause utilisateur), carte et avancement.
            private void Tick(long bytes)
            {
                _done += bytes;
                if (Token.IsCancellationRequested) throw new StopException("Sauvetage mis en pause pendant la passe " + Current + " : la carte est enregistree, il reprendra a l'endroit exact.");
                string why = Opts.PauseCheck != null ? Opts.PauseCheck() : null;
                if (!string.IsNullOrEmpty(why))
                {
                    Save();
                    while (!string.IsNullOrEmpty(why))
                    {
                        Report(true, why);
                        if (Token.WaitHandle.WaitOne(1000)) throw new StopException("Sauvetage mis en pause pendant la passe " + Current + " : la carte est enregistree, il reprendra a l'endroit exact.");
                        why = Opts.PauseCheck();
                    }
                }
                if (_clock.ElapsedMilliseconds - _lastSave >= SaveEveryMs) Save();
                Report(false, "");
            }

            public void Save()
            {
                _lastSave = _clock.ElapsedMilliseconds;
                Store.WriteMap(Map.Format(Src.Identity, Key, Current));
            }

            public void Report(bool now, string pause)
            {
                if (Progress == null || !now && _clock.ElapsedMilliseconds - _lastReport < ReportEveryMs) return;
                _lastReport = _clock.ElapsedMilliseconds;
                Progress(new AcquisitionProgress
                {
                    Pass = Current, ReadBytes = Map.Bytes(RangeState.Read), ErrorBytes = Map.Bytes(RangeState.Error), TotalBytes = Map.Size,
                    Elapsed = _clock.Elapsed, BytesPerSecond = _clock.Elapsed.TotalSeconds > 0 ? _done / _clock.Elapsed.TotalSeconds : 0,
                    Cells = Opts.MapCells > 0 ? Map.Summarize(Opts.MapCells) : null, PauseReason = pause ?? ""
                });
            }
        }
    }
}
