using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using DiskCloner.Recovery;

namespace DiskCloner.Rescue
{
    /// <summary>Fin d'une copie terminee : renouvelle l'identite de la destination ; online : remise en ligne.</summary>
    public delegate string RescueFinishTarget(DiskInfo dst, PhysicalDiskSource source, bool newSig, out bool online);

    /// <summary>Issue de la lecture d'une copie de sauvetage.</summary>
    public sealed class ReadLoopResult
    {
        /// <summary>Ce qu'il faut retenir de la lecture : copie terminee, ou la raison de son arret.</summary>
        public string Message = "";
    }

    /// <summary>
    /// Copie de sauvetage d'un disque abime vers un disque de destination, a travers AcquisitionEngine : la source
    /// n'est que lue, la destination est mise hors ligne, la carte des zones (une par paire de disques) permet la
    /// reprise a l'octet pres. Start recommence a zero, Resume reprend une copie interrompue, StartExtra ajoute
    /// une passe sur les secteurs encore illisibles d'une copie terminee.
    /// </summary>
    public sealed class RescueSession
    {
        // Dossier des cartes et des rapports de sauvetage.
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelvoLio", "Sauvetage");
        // Cases de la carte envoyees avec l'avancement (la carte de la page de sauvetage).
        private const int MapCells = 384;

        private readonly DiskInfo _src, _dst;
        private readonly bool _resume, _extra;
        private readonly PhysicalDiskSource _source;
        private readonly PathMapStore _map;
        private AcquisitionResult _res;
        private ThermalGate _thermal;
        private double _maxTemp;
        private bool _online;

        private RescueSession(DiskInfo src, DiskInfo dst, bool resume, bool extra, PhysicalDiskSource source, PathMapStore map)
        {
            _src = src; _dst = dst; _resume = resume; _extra = extra; _source = source; _map = map;
        }

        public static RescueSession Start(DiskInfo src, DiskInfo dst) { return Open(src, dst, false, false); }
        public static RescueSession Resume(DiskInfo src, DiskInfo dst) { return Open(src, dst, true, false); }
        public static RescueSession StartExtra(DiskInfo src, DiskInfo dst) { return Open(src, dst, false, true); }

        // Ouvre la source en lecture, prepare la carte (effacee pour une nouvelle copie) et met la destination hors ligne.
        private static RescueSession Open(DiskInfo src, DiskInfo dst, bool resume, bool extra)
        {
            var source = new PhysicalDiskSource((int)src.Number);
            try
            {
                if (source.Length != (long)src.Size)
                    throw new InvalidOperationException("Le disque abîmé annonce " + source.Length + " octets alors que Windows en annonçait " + src.Size + " : copie refusée par sécurité.");
                Directory.CreateDirectory(Folder);
                var map = new PathMapStore(Path.Combine(Folder, RescueGuard.MapFileName(src, dst)));
                if (!resume && !extra && File.Exists(map.Location)) File.Delete(map.Location);
                DiskService.SetOffline(dst.Number, true);
                return new RescueSession(src, dst, resume, extra, source, map);
            }
            catch
            {
                source.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Lit la source vers la destination jusqu'a la fin des passes, l'arret demande ou une panne. twins : deux
        /// disques jumeaux, la destination n'est alors jamais rouverte seule. fragile : disque dur a menager.
        /// thermal : pauses de chaleur, annoncees par note("thermal", raison) ; temp(position) : temperature lue,
        /// annoncee par note("temp", texte) ; les messages de la destination passent par note("destination", texte).
        /// </summary>
        public ReadLoopResult ReadLoop(DiskInfo src, DiskInfo dst, bool twins, bool fragile, ThermalGate thermal, bool newSig,
            DateTime started, CancellationToken token, Action<AcquisitionProgress> progress, Action<string, string> note, Func<long, string> temp)
        {
            _thermal = thermal;
            // disque fragile : les reglages par defaut (blocs de 1 Mo, saut croissant apres une erreur)
            AcquisitionOptions opts = fragile ? new AcquisitionOptions() : AcquisitionOptions.ForStableSource();
            opts.Retries = 2;
            opts.AlternateDirection = true;
            opts.ExtraPass = _extra;
            opts.MapCells = MapCells;
            opts.ZeroFillUnread = true;
            opts.RequireExistingMap = _resume || _extra;
            long position = 0;
            int tempAt = Environment.TickCount - 10000;
            string paused = null;
            opts.PauseCheck = delegate
            {
                if (temp != null && Environment.TickCount - tempAt >= 10000)
                {
                    tempAt = Environment.TickCount;
                    string t = temp(position);
                    if (t != null) note("temp", t);
                }
                string why = thermal.Check();
                if (thermal.LastTemp.HasValue && thermal.LastTemp.Value > _maxTemp) _maxTemp = thermal.LastTemp.Value;
                if (why != paused) { paused = why; note("thermal", why ?? ""); }
                return why;
            };
            _res = AcquisitionEngine.RunCore(_source, _map, RescueGuard.DestinationKey(dst),
                delegate(bool resume) { return new DiskRescueTarget(dst, token, n => note("destination", n ?? ""), !twins, src.Number); },
                opts, token,
                delegate(AcquisitionProgress p) { position = p.ReadBytes + p.ErrorBytes; if (progress != null) progress(p); });
            var r = new ReadLoopResult();
            r.Message = _res.Completed
                ? "Copie terminée : " + RescueReportData.Sz(_res.ErrorBytes) + " illisibles."
                : (_res.StopReason.Length > 0 ? _res.StopReason : _res.Cancelled ? "Arrêt demandé." : "Copie interrompue.");
            return r;
        }

        /// <summary>
        /// Apres une copie terminee, renouvelle l'identite de la destination par finishTarget, sauf si la table de
        /// partitions n'a pas pu etre lue (note dit alors pourquoi la copie reste hors ligne). Renvoie ce qu'est
        /// devenue la signature de la copie.
        /// </summary>
        public string Finish(DiskInfo dst, bool newSig, RescueFinishTarget finishTarget, out string note)
        {
            note = null;
            if (_res == null || !_res.Completed) return "";
            if (_extra) return "inchangée (passe supplémentaire) : la copie reste dans l'état où elle était";
            int sec = Math.Max(512, _source.SectorSize);
            // secteurs illisibles dans les tables de partitions (debut ou fin du disque)
            if (_res.Map.Snapshot(RangeState.Error).Any(z => z.Offset < 34L * sec || z.End > _source.Length - 34L * sec))
            {
                note = "Des secteurs de la table de partitions sont illisibles : la copie reste hors ligne.";
                return "non renouvelée : des secteurs de la table de partitions sont illisibles. La copie reste hors ligne : ne la mettez en ligne qu'après vérification, sans le disque abîmé branché";
            }
            return finishTarget(dst, _source, newSig, out _online);
        }

        /// <summary>Libere la source.</summary>
        public void Close()
        {
            _source.Dispose();
        }

        /// <summary>
        /// Rapport de la copie : chiffres de la carte, passes, chaleur, signature (verify) et message final, zones
        /// illisibles situees dans les partitions du disque abime. dir : dossier du sauvetage (la carte y est deja enregistree).
        /// </summary>
        public RescueReportData Report(string verify, string message, string dir, DateTime started, DateTime ended)
        {
            var rep = new RescueReportData { Started = started, Ended = ended, Machine = Environment.MachineName, Source = _src, Target = _dst };
            rep.IdentityNote = verify ?? "";
            rep.StopReason = message ?? "";
            if (_thermal != null)
            {
                rep.HeatPauses = _thermal.PauseCount;
                rep.NoTemperature = _thermal.Enabled && !_thermal.EverRead;
            }
            rep.MaxTemp = _maxTemp > 0d ? _maxTemp : (double?)null;
            rep.TargetOnline = _online;
            AcquisitionMap m = _res.Map;
            rep.TotalBytes = m.Size;
            rep.ReadBytes = m.Bytes(RangeState.Read);
            rep.ErrorBytes = m.Bytes(RangeState.Error);
            rep.NotTriedBytes = m.Bytes(RangeState.NotTried) + m.Bytes(RangeState.Deferred);
            rep.Completed = _res.Completed;
            rep.Cancelled = _res.Cancelled;
            rep.PassNote = _res.Completed
                ? (_extra ? "2 passes de reprise + 1 passe supplémentaire demandée" : "2 passes de reprise")
                : "copie non terminée (arrêtée pendant la passe " + (_res.FinalPass.Length > 0 ? _res.FinalPass : "A") + ")";
            List<PartitionInfo> parts = null;
            try { parts = PartitionService.GetPartitions(_src.Number, _src.Size); }
            catch (Exception ex) when (ex is ManagementException || ex is InvalidOperationException) { }
            foreach (MapRange z in m.Snapshot(RangeState.Error))
            {
                PartitionInfo q = parts == null ? null
                    : parts.FirstOrDefault(x => !x.IsUnallocated && (ulong)z.Offset >= x.Offset && (ulong)z.Offset < x.Offset + x.Size);
                rep.Zones.Add(new RescueZone
                {
                    Offset = z.Offset, Length = z.Length,
                    Where = parts == null ? "Partition non déterminée (Windows ne l'a pas indiquée)"
                        : q == null ? "Hors partition (table de partitions ou espace non alloué)"
                        : "Partition " + q.PartitionNumber + (q.DriveLetter.Length > 0 ? " (" + q.DriveLetter + ":)" : "") + (q.FileSystem.Length > 0 ? " · " + q.FileSystem : "")
                });
            }
            return rep;
        }
    }
}
