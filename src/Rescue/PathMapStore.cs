using System.IO;
using System.Text;
using DiskCloner.Recovery;

namespace DiskCloner.Rescue
{
    /// <summary>
    /// The rescue map on disk: the record of where a copy got, so the next run can pick up the
    /// unfinished zones. It is written to a temporary file first, then swapped in.
    /// </summary>
    public sealed class PathMapStore : IMapStore
    {
        readonly string _path;

        public PathMapStore(string path)
        {
            _path = path;
        }

        public string Location { get { return _path; } }

        public string ReadMap()
        {
            // A missing map returns null, which the caller reads as "no earlier run" rather than
            // as an empty map.
            return File.Exists(_path) ? File.ReadAllText(_path, Encoding.UTF8) : null;
        }

        public void WriteMap(string text)
        {
            var dir = Path.GetDirectoryName(_path);
            // GetDirectoryName gives an empty string for a bare file name, and CreateDirectory
            // would throw on that.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            // UTF-8 without byte-order mark.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // File.Replace needs an existing target. The first save therefore moves the temporary
            // file into place instead.
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }
    }
}
