/*
 * Holds details of a Notes installation; a new instance starts with Version -1, empty Path and
 * DataPath, and IsDomino false until callers set them.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public class NotesInstallationEnvironment
    {
        public NotesInstallationEnvironment()
        {
            Version = -1;
            Path = DataPath = string.Empty;
            IsDomino = false;
        }

        public double Version { get; set; }
        public string Path { get; set; }
        public string DataPath { get;set;}
        public bool IsDomino { get; set; }
    }
}
