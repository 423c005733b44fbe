using System;
using System.Windows.Media;

namespace DiskCloner
{
    /// <summary>
    /// Son bref joué une fois quand un disque est branché ou retiré : le son choisi dans les réglages
    /// des alertes sonores (SoundLibrary), au volume réglé. « Aucun son » ou un volume à 0 restent muets ;
    /// si le son choisi n'est plus disponible (MP3 effacé, son de Windows absent sur ce PC), on joue le
    /// son intégré donné en secours.
    /// </summary>
    public static class AlertSound
    {
        static MediaPlayer _player;     // gardé jusqu'à la fin de la lecture

        public static void PlayDetect(Action fallback) { Play(SoundLibrary.Settings.Detect, fallback); }

        public static void PlayRemoved(Action fallback) { Play(SoundLibrary.Settings.Removed, fallback); }

        /// <summary>Fin d'une opération réussie (son « Done » des réglages).</summary>
        public static void PlayDone(Action fallback) { Play(SoundLibrary.Settings.Done, fallback); }

        /// <summary>Échec d'une copie : le signal pour aller remplacer le disque (son « Failed »).</summary>
        public static void PlayFailed(Action fallback) { Play(SoundLibrary.Settings.Failed, fallback); }

        static void Play(string soundId, Action fallback)
        {
            SoundSettings s = SoundLibrary.Settings;
            if (soundId == SoundLibrary.NoneId || s.Volume <= 0) return;
            string path = SoundLibrary.ResolvePlayablePath(SoundLibrary.Find(soundId));
            if (path == null || !PlayFile(path, s.Volume)) fallback?.Invoke();
        }

        static bool PlayFile(string path, int volume)
        {
            try
            {
                if (_player != null) _player.Close();
                var p = new MediaPlayer { Volume = volume / 100.0 };
                p.MediaEnded += delegate { p.Close(); if (_player == p) _player = null; };
                p.Open(new Uri(path));
                p.Play();
                _player = p;
                return true;
            }
            catch { return false; }
        }
    }
}
