namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// Flags for opening a note (NSFNoteOpen, OPEN_xxx).
    /// </summary>
    internal static class OpenNote
    {
        public const ushort NONE = 0;
    }
}
