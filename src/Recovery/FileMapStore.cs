/*
 * Stores the rescue map as text in one named file under the verified destination. A read returns
 * null when the file is absent, and a write goes through DestinationFile's temporary-file replace.
 */
namespace DiskCloner.Recovery
{
    /// <summary>Texte de carte a cote du fichier image, ecriture atomique.</summary>
    public sealed class FileMapStore : IMapStore
    {
        private readonly VerifiedDestination _dest;
        private readonly string _name;

        public FileMapStore(VerifiedDestination dest, string name)
        {
            _dest = dest;
            _name = name;
        }

        public string ReadMap()
        {
            return DestinationFile.ReadText(_dest, _name);
        }

        public void WriteMap(string text)
        {
            DestinationFile.WriteTextAtomic(_dest, _name, text);
        }

        public string Location { get { return _dest.Resolve(_name); } }
    }
}
