namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    /// <summary>
    /// The type of a field in a layout region (NotesApi.LAYOUT_FIELD_TYPE_*).
    /// </summary>
    public enum LayoutFieldType
    {
        TEXT = 0,
        CHECK = 1,
        RADIO = 2,
        LIST = 3,
        COMBO = 4
    }
}
