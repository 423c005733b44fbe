using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DiskCloner.Recovery
{
    // ============================================================ RECOVERY MAP : la carte du sauvetage ====================
    /// <summary>
    /// Etat de chaque octet de la source pendant un sauvetage : plages contigues, sans trou, de 0 a Size.
    /// Son texte (.carte.txt) garde aussi l'identite de la source, la cle de la destination et la passe
    /// atteinte (« FIN » une fois le sauvetage termine), pour reprendre a l'endroit exact.
    /// </summary>
    public sealed class AcquisitionMap
    {
        private const string Header = "# DiskCloner - carte de sauvetage (ne pas modifier)";
        private readonly List<MapRange> _ranges = new List<MapRange>();
        public readonly long Size;

        public AcquisitionMap(long size)
        {
            Size = size;
            if (size > 0) _ranges.Add(new MapRange { Offset = 0, Length = size, State = RangeState.NotTried });
        }

        /// <summary>Octets dans cet etat.</summary>
        public long Bytes(RangeState state)
        {
            long n = 0;
            foreach (MapRange r in _ranges) if (r.State == state) n += r.Length;
            return n;
        }

        /// <summary>Copie des plages dans cet etat, dans l'ordre du disque.</summary>
        public List<MapRange> Snapshot(RangeState state)
        {
            var list = new List<MapRange>();
            foreach (MapRange r in _ranges)
                if (r.State == state) list.Add(new MapRange { Offset = r.Offset, Length = r.Length, State = r.State });
            return list;
        }

        /// <summary>Marque [offset, offset+length) dans cet etat (plages voisines de meme etat fusionnees).</summary>
        public void Set(long offset, long length, RangeState state)
        {
            long end = Math.Min(Size, offset + length);
            if (offset < 0 || end <= offset) return;
            var rebuilt = new List<MapRange>(_ranges.Count + 2);
            foreach (MapRange r in _ranges)
            {
                if (r.End <= offset || r.Offset >= end) { Add(rebuilt, r.Offset, r.Length, r.State); continue; }
                if (r.Offset < offset) Add(rebuilt, r.Offset, offset - r.Offset, r.State);
                Add(rebuilt, Math.Max(r.Offset, offset), Math.Min(r.End, end) - Math.Max(r.Offset, offset), state);
                if (r.End > end) Add(rebuilt, end, r.End - end, r.State);
            }
            _ranges.Clear();
            _ranges.AddRange(rebuilt);
        }

        private static void Add(List<MapRange> list, long offset, long length, RangeState state)
        {
            if (length <= 0) return;
            MapRange last = list.Count > 0 ? list[list.Count - 1] : null;
            if (last != null && last.State == state && last.End == offset) last.Length += length;
            else list.Add(new MapRange { Offset = offset, Length = length, State = state });
        }

        /// <summary>
        /// Etat de la source en n cases egales (valeurs de RangeState) : une case montre une erreur si elle
        /// en contient une, sinon une zone differee ou a isoler, sinon ce qui reste a lire, sinon lue.
        /// </summary>
        public byte[] Summarize(int n)
        {
            var cells = new byte[Math.Max(0, n)];
            if (n <= 0 || Size <= 0) return cells;
            var rank = new int[cells.Length];
            foreach (MapRange r in _ranges)
            {
                int first = (int)Math.Min(n - 1, (long)((double)r.Offset / Size * n));
                int last = (int)Math.Min(n - 1, (long)((double)(r.End - 1) / Size * n));
                int k = Rank(r.State);
                for (int i = first; i <= last; i++)
                    if (k > rank[i]) { rank[i] = k; cells[i] = (byte)(r.State == RangeState.Partial ? RangeState.Deferred : r.State); }
            }
            return cells;
        }

        private static int Rank(RangeState s)
        {
            switch (s)
            {
                case RangeState.Error: return 4;
                case RangeState.Deferred:
                case RangeState.Partial: return 3;
                case RangeState.NotTried: return 2;
                default: return 1;
            }
        }

        /// <summary>Texte de la carte : identite de la source, cle de destination, passe atteinte, plages.</summary>
        public string Format(SourceIdentity id, string destKey, string marker)
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            Line(sb, "source.type", id.Kind); Line(sb, "source.chemin", id.Path);
            Line(sb, "source.taille", id.SizeBytes.ToString(CultureInfo.InvariantCulture));
            Line(sb, "source.secteur", id.LogicalSectorSize.ToString(CultureInfo.InvariantCulture));
            Line(sb, "source.secteur.physique", id.PhysicalSectorSize.ToString(CultureInfo.InvariantCulture));
            Line(sb, "source.modele", id.Model); Line(sb, "source.serie", id.Serial);
            Line(sb, "source.empreinte", id.Fingerprint);
            Line(sb, "destination", destKey); Line(sb, "passe", marker);
            Line(sb, "taille", Size.ToString(CultureInfo.InvariantCulture));
            foreach (MapRange r in _ranges)
                sb.Append(r.Offset.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(r.Length.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(r.State).Append('\n');
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, string key, string value)
        {
            sb.Append(key).Append('=').Append((value ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
        }

        /// <summary>Relit une carte ; FormatException si elle est incomplete ou ne couvre pas toute la source.</summary>
        public static AcquisitionMap Parse(string text, out SourceIdentity identity, out string destKey, out string marker)
        {
            if (text == null || !text.StartsWith(Header)) throw new FormatException("Ce fichier n'est pas une carte de sauvetage DiskCloner.");
            var keys = new Dictionary<string, string>();
            var ranges = new List<MapRange>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                if (eq > 0) { keys[line.Substring(0, eq)] = line.Substring(eq + 1); continue; }
                string[] f = line.Split(' ');
                if (f.Length != 3) throw new FormatException("Ligne de carte illisible : " + line);
                ranges.Add(new MapRange { Offset = long.Parse(f[0], CultureInfo.InvariantCulture), Length = long.Parse(f[1], CultureInfo.InvariantCulture),
                                          State = (RangeState)Enum.Parse(typeof(RangeState), f[2]) });
            }
            string v;
            if (!keys.TryGetValue("taille", out v)) throw new FormatException("Carte de sauvetage incomplete (taille absente).");
            var map = new AcquisitionMap(long.Parse(v, CultureInfo.InvariantCulture));
            map._ranges.Clear();
            long at = 0;
            foreach (MapRange r in ranges)
            {
                if (r.Offset != at || r.Length <= 0) throw new FormatException("Carte de sauvetage incoherente a l'octet " + at + ".");
                Add(map._ranges, r.Offset, r.Length, r.State);
                at = r.End;
            }
            if (at != map.Size) throw new FormatException("Carte de sauvetage tronquee : elle s'arrete a l'octet " + at + " sur " + map.Size + ".");
            identity = new SourceIdentity
            {
                Kind = Get(keys, "source.type"), Path = Get(keys, "source.chemin"),
                SizeBytes = long.Parse(Get(keys, "source.taille"), CultureInfo.InvariantCulture),
                LogicalSectorSize = int.Parse(Get(keys, "source.secteur"), CultureInfo.InvariantCulture),
                PhysicalSectorSize = int.Parse(Get(keys, "source.secteur.physique"), CultureInfo.InvariantCulture),
                Model = Get(keys, "source.modele"), Serial = Get(keys, "source.serie"), Fingerprint = Get(keys, "source.empreinte")
            };
            identity.Ambiguous = identity.Serial.Length == 0 && identity.Fingerprint.Length == 0;
            destKey = Get(keys, "destination");
            marker = Get(keys, "passe");
            return map;
        }

        private static string Get(Dictionary<string, string> keys, string key)
        {
            string v;
            if (!keys.TryGetValue(key, out v)) throw new FormatException("Carte de sauvetage incomplete (" + key + " absent).");
            return v;
        }
    }
}
