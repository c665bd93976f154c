namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    // Other names under which the code refers to NotesApi's status codes and constants.

    internal static class NotesError
    {
        public const ushort NOERROR = NotesApi.NOERROR;
    }

    internal static class STATUS
    {
        public const ushort NOERROR = NotesApi.NOERROR;
    }

    internal static class UtilConstants
    {
        public const ushort NOERROR = NotesApi.NOERROR;
    }

    internal static class NotesConstants
    {
        public const ushort NOERROR = NotesApi.NOERROR;
    }

    internal static class ExporterConstants
    {
        public const ushort API_NOERROR = NotesApi.NOERROR;
    }

    internal enum NOTE_CLASS : uint
    {
        FORM = NotesApi.NOTE_CLASS_FORM,
        NOTE_CLASS_FORM = NotesApi.NOTE_CLASS_FORM,
        NOTE_CLASS_VIEW = NotesApi.NOTE_CLASS_VIEW
    }

    internal enum DESIGN_NOTE_TYPES : uint
    {
        NOTE_CLASS_FORM = NotesApi.NOTE_CLASS_FORM
    }

    internal enum NOTESDATATYPE : ushort
    {
        TYPE_TIME = NotesApi.TYPE_TIME,
        TYPE_TIME_RANGE = NotesApi.TYPE_TIME_RANGE
    }

    /// <summary>CDBAR flags (collapsible section bars).</summary>
    internal enum CDBAR_FLAGS : uint
    {
        /// <summary>A plain divider line, not a section title (no Notes BARREC flag; nothing in a section sets it).</summary>
        BAR_HORZDIVIDER = 0x00000008,
        BAR_TEXTISFORMULA = (uint)BarRecFlags.BARREC_ISFORMULA,
        BAR_TEXTFORMULA = (uint)BarRecFlags.BARREC_ISFORMULA
    }

    /// <summary>CDHOTSPOTBEGIN flags.</summary>
    internal enum CDHOTSPOTBEGIN_FLAGS : uint
    {
        HOTSPOTFLAG_FORMULA = (uint)HotSpotRecRunFlags.HOTSPOTREC_RUNFLAG_FORMULA,
        HOTSPOT_FLAG_UI = (uint)HotSpotRecRunFlags.HOTSPOTREC_RUNFLAG_INOTES
    }

    /// <summary>CDEXTFIELD.EntryHelper (FIELD_HELPER_xxx): the address dialog, the view dialog.</summary>
    internal enum CDEXTFIELD_ENTRYHELPER : ushort
    {
        EFH_POL = 1,
        EFH_PICKLIST = 3
    }

    /// <summary>The length bits of a CD record's signature word: a DWORD length (LSIG) or a WORD length (WSIG).</summary>
    internal enum BSIG_LENGTH : ushort
    {
        BSIG_LENGTH_4 = 0x0000,
        BSIG_LENGTH_VAR = 0xFF00
    }

    internal enum NUMBER_FORMAT : byte
    {
        FMT_CUSTOM = NFMTFORMAT.NFMT_CURRENCY
    }

    internal enum NumberFormatAttribute : byte
    {
        NA_PERCENT = NFMTATTR.NATTR_PERCENT
    }

    internal enum HideFlags : ushort
    {
        HIDE_NEVER = ParagraphFlags.PABFLAG_HIDEBITS
    }

    internal enum LogicalValues : byte
    {
        On = 1
    }
}
