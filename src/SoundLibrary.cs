using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace DiskCloner
{
    /// <summary>Un son proposé : un son de Windows (dossier Media) ou un MP3 ajouté par le technicien.</summary>
    public sealed class SoundOption
    {
        public string Id = "";
        public string Name { get; set; } = "";     // affiché dans les listes (DisplayMemberPath)
        public string Path = "";
    }

    /// <summary>Son choisi pour chaque alerte, et volume (0 à 100).</summary>
    public sealed class SoundSettings
    {
        public string Detect = "win:Windows Hardware Insert.wav";
        public string Removed = "win:Windows Hardware Remove.wav";
        public string Failed = "win:Windows Critical Stop.wav";
        public string Erase = "win:Alarm01.wav";
        public string Done = "win:tada.wav";
        public int Volume = 80;
    }

    /// <summary>
    /// Bibliothèque des sons : sons de Windows (%WINDIR%\Media) et sons personnalisés copiés à côté du
    /// programme (dossier « SonsPersonnalises »). Le réglage est enregistré à côté du programme
    /// (sons.ini) : il suit la clé USB d'un ordinateur à l'autre.
    /// </summary>
    public static class SoundLibrary
    {
        public const string NoneId = "aucun";
        static SoundSettings _settings;

        static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string CustomDir { get { return System.IO.Path.Combine(AppDir, "SonsPersonnalises"); } }
        static string SettingsFile { get { return System.IO.Path.Combine(AppDir, "sons.ini"); } }

        public static List<SoundOption> All()
        {
            var list = new List<SoundOption> { new SoundOption { Id = NoneId, Name = "(aucun son)" } };
            Add(list, "perso:", "★ ", CustomDir, "*.mp3");
            Add(list, "win:", "", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media"), "*.wav");
            return list;
        }

        static void Add(List<SoundOption> list, string prefix, string mark, string dir, string pattern)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                string[] files = Directory.GetFiles(dir, pattern);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                    list.Add(new SoundOption { Id = prefix + System.IO.Path.GetFileName(f), Name = mark + System.IO.Path.GetFileNameWithoutExtension(f), Path = f });
            }
            catch { }
        }

        public static SoundOption Find(string id)
        {
            return All().Find(s => s.Id == id);
        }

        /// <summary>Fichier à lire pour ce son, ou null (aucun son, fichier disparu).</summary>
        public static string ResolvePlayablePath(SoundOption sound)
        {
            if (sound == null || sound.Path.Length == 0) return null;
            return File.Exists(sound.Path) ? sound.Path : null;
        }

        public static SoundSettings Settings
        {
            get
            {
                if (_settings == null) _settings = Load();
                return _settings;
            }
        }

        static SoundSettings Load()
        {
            var s = new SoundSettings();
            try
            {
                if (!File.Exists(SettingsFile)) return s;
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "Detect": s.Detect = v; break;
                        case "Removed": s.Removed = v; break;
                        case "Failed": s.Failed = v; break;
                        case "Erase": s.Erase = v; break;
                        case "Done": s.Done = v; break;
                        case "Volume": int vol; if (int.TryParse(v, out vol)) s.Volume = Math.Max(0, Math.Min(100, vol)); break;
                    }
                }
            }
            catch { }
            return s;
        }

        public static void Save(SoundSettings s)
        {
            _settings = s;
            File.WriteAllLines(SettingsFile, new[] {
                "Detect=" + s.Detect, "Removed=" + s.Removed, "Failed=" + s.Failed,
                "Erase=" + s.Erase, "Done=" + s.Done, "Volume=" + s.Volume });
        }

        /// <summary>Copie un MP3 dans « SonsPersonnalises », à côté du programme.</summary>
        public static void AddCustom(string file)
        {
            Directory.CreateDirectory(CustomDir);
            File.Copy(file, System.IO.Path.Combine(CustomDir, System.IO.Path.GetFileName(file)), true);
        }
    }

    /// <summary>
    /// Alerte sonore répétée tant qu'une fenêtre attend le technicien : confirmation d'effacement
    /// (son « effacement ») ou disque en mauvais état (son « échec »). S'arrête au premier geste.
    /// </summary>
    public static class AlarmSound
    {
        static MediaPlayer _player;

        public static void Start(bool erase)
        {
            Stop();
            SoundSettings s = SoundLibrary.Settings;
            string path = SoundLibrary.ResolvePlayablePath(SoundLibrary.Find(erase ? s.Erase : s.Failed));
            if (path == null || s.Volume <= 0) return;
            try
            {
                var p = new MediaPlayer { Volume = s.Volume / 100.0 };
                p.MediaEnded += delegate { p.Position = TimeSpan.Zero; p.Play(); };
                p.Open(new Uri(path));
                p.Play();
                _player = p;
            }
            catch { }
        }

        public static void Stop()
        {
            MediaPlayer p = _player;
            _player = null;
            if (p == null) return;
            try { p.Stop(); p.Close(); } catch { }
        }

        public static void StopOnInteraction(Window w)
        {
            w.PreviewMouseDown += delegate { Stop(); };
            w.PreviewKeyDown += delegate { Stop(); };
            w.Closed += delegate { Stop(); };
        }
    }
}
