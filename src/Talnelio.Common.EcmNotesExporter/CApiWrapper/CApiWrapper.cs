using System;
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// These values cross into nnotes.dll unchanged, so numbers must stay as declared. The format
    /// enums start at 1, so default(T) is 0 and names no member.
    /// </summary>
    public enum DTDAYFMT
    {
        DT_DFMT_D = 1,
        DT_DFMT_DD = 2,
    }

    public enum DTDSHOW
    {
        DT_DSHOW_ALL = 1,
        DT_DSHOW_YM = 2,
        DT_DSHOW_WMD = 3,
        DT_DSHOW_W = 4,
        DT_DSHOW_M = 5,
        DT_DSHOW_MD = 6,
        DT_DSHOW_MDY = 7,
        DT_DSHOW_D = 8,
        DT_DSHOW_Y = 9,
    }

    internal enum DTDSPECIAL
    {
        DT_DSPEC_NONE = 0,
        DT_DSPEC_TODAY = 1,
        DT_DSPEC_Y4 = 2,
        DT_DSPEC_21Y4 = 4,
        DT_DSPEC_CURYR = 8,
    }

    [Flags]
    internal enum DTFLAGS
    {
        DT_VALID = 32768,
        DT_4DIGITYEAR = 1,
        DT_ALPHAMONTH = 2,
        DT_SHOWTIME = 4,
        DT_SHOWDATE = 8,
        DT_24HOUR = 64,
        /// <summary>
        /// The style values 1, 2 and 3 equal DT_4DIGITYEAR, DT_ALPHAMONTH and both together, so
        /// HasFlag cannot tell a style from those flags.
        /// </summary>
        DT_STYLE_YMD = 1,
        DT_STYLE_MDY = 2,
        DT_STYLE_DMY = 3,
        DT_STYLE_MSK = 983040,
    }

    public enum DTMONTHFMT
    {
        DT_MFMT_M = 1,
        DT_MFMT_MM = 2,
        DT_MFMT_MMM = 3,
        DT_MFMT_MMMM = 4,
    }

    public enum DTTSHOW
    {
        DT_TSHOW_H = 1,
        DT_TSHOW_HM = 2,
        DT_TSHOW_HMS = 3,
        DT_TSHOW_ALL = 4,
    }

    public enum DTYEARFMT
    {
        DT_YFMT_YY = 1,
        DT_YFMT_YYYY = 2,
        DT_YFMT_GE = 3,
        DT_YFMT_GEE = 4,
        DT_YFMT_GGE = 5,
        DT_YFMT_GGEE = 6,
        DT_YFMT_GGGE = 7,
        DT_YFMT_GGGEE = 8,
    }

    /// <summary>
    /// Numbering jumps from 7 to 30; each value is passed to DXLSetExporterProperty as is, so a new
    /// member needs its exact number, not the next free one.
    /// </summary>
    internal enum DXL_EXPORT_PROPERTY
    {
        eDxlExportResultLog = 1,
        eDefaultDoctypeSYSTEM = 2,
        eDoctypeSYSTEM = 3,
        eDXLBannerComments = 4,
        eDxlExportCharset = 5,
        eDxlRichtextOption = 6,
        eDxlExportResultLogComment = 7,
        eForceNoteFormat = 30, // 0x0000001E
        eExitOnFirstFatalError = 31, // 0x0000001F
        eOutputRootAttrs = 32, // 0x00000020
        eOutputXmlDecl = 33, // 0x00000021
        eOutputDOCTYPE = 34, // 0x00000022
        eConvertNotesbitmapsToGIF = 35, // 0x00000023
    }

    [Flags]
    public enum EC_FLAGS
    {
        /// <summary>
        /// EC_FLAG_UNITS is a mask over the low four bits, so it also matches EC_FLAG_DIALOGUNITS
        /// (1) and EC_FLAG_FITTOCONTENTS (2); compare the masked bits instead of calling HasFlag on
        /// it.
        /// </summary>
        EC_FLAG_UNITS = 15, // 0x0000000F
        EC_FLAG_DIALOGUNITS = 1,
        EC_FLAG_FITTOCONTENTS = 2,
        EC_FLAG_ALWAYSACTIVE = 16, // 0x00000010
        EC_FLAG_FITTOWINDOW = 32, // 0x00000020
        EC_FLAG_POSITION_TOP = 64, // 0x00000040
        EC_FLAG_POSITION_BOTTOM = 128, // 0x00000080
        EC_FLAG_POSITION_ASCENT = 256, // 0x00000100
        EC_FLAG_POSITION_HEIGHT = 512, // 0x00000200
    }

    /// <summary>
    /// The base type is uint because EC_STYLE_VALID is 0x80000000, which does not fit in int.
    /// Several members share 1, 2 and 4, so a value of 1 alone cannot be mapped back to one name.
    /// </summary>
    [Flags]
    public enum EC_STYLE : uint
    {
        EC_STYLE_EDITMULTILINE = 1,
        EC_STYLE_EDITVSCROLL = 2,
        EC_STYLE_EDITPASSWORD = 4,
        EC_STYLE_EDITCOMBO = 1,
        EC_STYLE_LISTMULTISEL = 1,
        EC_STYLE_CALENDAR = 1,
        EC_STYLE_TIME = 2,
        EC_STYLE_DURATION = 4,
        EC_STYLE_TIMEZONE = 8,
        EC_STYLE_VALID = 2147483648, // 0x80000000
    }

    /// <summary>
    /// 20 bytes: four ushorts (0-7), a 4-byte FONTID (8-11), two single bytes (12-13), leaving 6
    /// bytes from offset 14 for BackgroundColor.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal struct ELEMENTHEADER
    {
        [FieldOffset(0)]
        public ushort wLeft;
        [FieldOffset(2)]
        public ushort wTop;
        [FieldOffset(4)]
        public ushort wWidth;
        [FieldOffset(6)]
        public ushort wHeight;
        [FieldOffset(8)]
        public FONTID FontID;
        [FieldOffset(12)]
        public byte byBackColor;
        [FieldOffset(13)]
        public byte bSpare;
        [FieldOffset(14)]
        public COLOR_VALUE BackgroundColor;
    }

    /// <summary>
    /// No Size is given, so the layout follows the fields: Word1 sits at the odd offset 1 with no
    /// padding, and the 16-byte Text runs from 3 to 18.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct ENCRYPTION_KEY
    {
        [FieldOffset(0)]
        public byte Byte1;
        [FieldOffset(1)]
        public ushort Word1;
        [FieldOffset(3)]
        public fixed byte Text[16];
    }

    internal enum EmbeddedctlType
    {
        EMBEDDEDCTL_EDIT = 0,
        EMBEDDEDCTL_COMBO = 1,
        EMBEDDEDCTL_LIST = 2,
        EMBEDDEDCTL_TIME = 3,
        EMBEDDEDCTL_KEYGEN = 4,
        EMBEDDEDCTL_FILE = 5,
        EMBEDDEDCTL_TIMEZONE = 6,
        EMBEDDEDCTL_COLOR = 7,
    }

    /// <summary>
    /// No layout attribute, so the default sequential layout keeps the four bytes in declaration
    /// order; ELEMENTHEADER expects exactly 4 bytes here.
    /// </summary>
    public struct FONTID
    {
        public byte Face;
        public byte Attrib;
        public byte Color;
        public byte PointSize;
    }

    internal enum FONT_FACE
    {
        FONT_FACE_ROMAN = 0,
        FONT_FACE_SWISS = 1,
        FONT_FACE_UNICODE = 2,
        FONT_FACE_USERINTERFACE = 3,
        FONT_FACE_TYPEWRITER = 4,
        STATIC_FONT_FACES = 5,
    }

    [Flags]
    internal enum FONT_STYLE
    {
        ISBOLD = 1,
        ISITALIC = 2,
        ISUNDERLINE = 4,
        ISSTRIKEOUT = 8,
        ISSUPER = 16, // 0x00000010
        ISSUB = 32, // 0x00000020
        /// <summary>
        /// ISEFFECT and ISSHADOW are the same bit (128). ISEMBOSS is 128|16 and ISEXTRUDE is
        /// 128|32, so an embossed value also tests true for ISSUPER and an extruded one for ISSUB;
        /// compare these effect styles by equality.
        /// </summary>
        ISEFFECT = 128, // 0x00000080
        ISSHADOW = 128, // 0x00000080
        ISEMBOSS = 144, // 0x00000090
        ISEXTRUDE = 160, // 0x000000A0
    }

    [Flags]
    internal enum FieldFlags
    {
        FREADWRITERS = 1,
        FEDITABLE = 2,
        FNAMES = 4,
        FSTOREDV = 8,
        FREADERS = 16, // 0x00000010
        FSECTION = 32, // 0x00000020
        FSPARE3 = 64, // 0x00000040
        FV3FAB = 128, // 0x00000080
        FCOMPUTED = 256, // 0x00000100
        FKEYWORDS = 512, // 0x00000200
        FPROTECTED = 1024, // 0x00000400
        FREFERENCE = 2048, // 0x00000800
        FSIGN = 4096, // 0x00001000
        FSEAL = 8192, // 0x00002000
        /// <summary>
        /// FKEYWORDS_UI_STANDARD is 0, so HasFlag on it is always true, and FKEYWORDS_UI_ALLOW_NEW
        /// is CHECKBOX|RADIOBUTTON (0x4000|0x8000); read the 0xC000 bits by equality.
        /// </summary>
        FKEYWORDS_UI_STANDARD = 0,
        FKEYWORDS_UI_CHECKBOX = 16384, // 0x00004000
        FKEYWORDS_UI_RADIOBUTTON = 32768, // 0x00008000
        FKEYWORDS_UI_ALLOW_NEW = 49152, // 0x0000C000
    }

    /// <summary>
    /// No explicit values: members number from 0 in declaration order, so inserting one renumbers
    /// every later member.
    /// </summary>
    public enum FormType
    {
        Form,
        ImageResource,
        WebPage,
        Actions,
        FrameSet,
        File,
        JavaResource,
        CompositeApp,
        CompositeDef,
        StyleSheetResource,
        WebHybridDatabase,
    }

    /// <summary>
    /// 20 bytes: an 8-byte DBID, an 8-byte TIMEDATE, then a 4-byte NOTEID at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal struct GLOBALINSTANCEID
    {
        [FieldOffset(0)]
        public DBID File;
        [FieldOffset(8)]
        public TIMEDATE Note;
        [FieldOffset(16)]
        public NOTEID NoteID;
    }

    /// <summary>
    /// Backed by long. ODSMASK (0xFFFFFC) keeps bits 2 to 23 and drops BEGIN and END (bits 0 and
    /// 1).
    /// </summary>
    [Flags]
    internal enum HotSpotRecRunFlags : long
    {
        HOTSPOTREC_RUNFLAG_BEGIN = 1,
        HOTSPOTREC_RUNFLAG_END = 2,
        HOTSPOTREC_RUNFLAG_BOX = 4,
        HOTSPOTREC_RUNFLAG_NOBORDER = 8,
        HOTSPOTREC_RUNFLAG_FORMULA = 16, // 0x0000000000000010
        HOTSPOTREC_RUNFLAG_MOVIE = 32, // 0x0000000000000020
        HOTSPOTREC_RUNFLAG_IGNORE = 64, // 0x0000000000000040
        HOTSPOTREC_RUNFLAG_ACTION = 128, // 0x0000000000000080
        HOTSPOTREC_RUNFLAG_SCRIPT = 256, // 0x0000000000000100
        HOTSPOTREC_RUNFLAG_INOTES = 4096, // 0x0000000000001000
        HOTSPOTREC_RUNFLAG_ISMAP = 8192, // 0x0000000000002000
        HOTSPOTREC_RUNFLAG_INOTES_AUTO = 16384, // 0x0000000000004000
        HOTSPOTREC_RUNFLAG_ISMAP_INPUT = 32768, // 0x0000000000008000
        HOTSPOTREC_RUNFLAG_SIGNED = 65536, // 0x0000000000010000
        HOTSPOTREC_RUNFLAG_ANCHOR = 131072, // 0x0000000000020000
        HOTSPOTREC_RUNFLAG_COMPUTED = 262144, // 0x0000000000040000
        HOTSPOTREC_RUNFLAG_TEMPLATE = 524288, // 0x0000000000080000
        HOTSPOTREC_RUNFLAG_HIGHLIGHT = 1048576, // 0x0000000000100000
        HOTSPOTREC_RUNFLAG_EXTACTION = 2097152, // 0x0000000000200000
        HOTSPOTREC_RUNFLAG_NAMEDELEM = 4194304, // 0x0000000000400000
        HOTSPOTREC_RUNFLAG_WEBJAVASCRIPT = 8388608, // 0x0000000000800000
        HOTSPOTREC_RUNFLAG_ODSMASK = 16777212, // 0x0000000000FFFFFC
    }

    internal enum IPFIELDTYPE
    {
        Button = 0,
        RepeatingSection = 1,
        Attachment = 2,
        Calendar = 3,
        TextBox = 4,
        RichTextBox = 5,
        DropDownListBox = 6,
        DialogListBox = 7,
        RadioButton = 8,
        CheckBox = 9,
        TimeZone = 10,
        PeoplePicker = 11,
    }

    internal enum IPTEXTFIELDTYPE
    {
        Text = 0,
        Time = 1,
        DateTime = 2,
        Number = 3,
        Currency = 4,
        Password = 5,
        User = 6,
        Percent = 7,
    }

    /// <summary>
    /// Size is the two ushort fields, 2 + 2 = 4, and has to change with them.
    /// </summary>
    internal struct ITEM
    {
        public const int Size = 4;
        public ushort NameLength;
        public ushort ValueLength;
    }

    /// <summary>
    /// ItemText holds 25 uints (100 bytes) from offset 8 and ends where NumSegments starts at 108;
    /// ItemNameSegLengths then takes another 100 bytes from 112.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct ITEM_DEFINITION_TABLE_LOCK
    {
        [FieldOffset(0)]
        public uint Items;
        [FieldOffset(4)]
        public void* pItemDefArray;
        [FieldOffset(8)]
        public fixed uint ItemText[25];
        [FieldOffset(108)]
        public uint NumSegments;
        [FieldOffset(112)]
        public fixed uint ItemNameSegLengths[25];
    }

    /// <summary>
    /// Size is Length plus Items, 2 + 2 = 4.
    /// </summary>
    internal struct ITEM_TABLE
    {
        public const int Size = 4;
        public ushort Length;
        public ushort Items;
    }

    /// <summary>
    /// 8 bytes: a 5-byte ID, one Product byte at 5 and a 2-byte Check at 6-7.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal unsafe struct LICENSEID
    {
        [FieldOffset(0)]
        public fixed byte ID[5];
        [FieldOffset(5)]
        public byte Product;
        [FieldOffset(6)]
        public fixed byte Check[2];
    }

    internal struct LIST
    {
        public ushort ListEntries;
    }

    /// <summary>
    /// 14 bytes: NumNames (2), an 8-byte LICENSEID at 2-9, then Authenticated at 10, so the uint is
    /// not 4-byte aligned and the layout has to stay explicit.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 14)]
    internal struct NAMES_LIST
    {
        [FieldOffset(0)]
        public ushort NumNames;
        [FieldOffset(2)]
        public LICENSEID License;
        [FieldOffset(10)]
        public uint Authenticated;
    }

    /// <summary>
    /// NCURFMT_CUSTOM and NCURFMT_SYMFOLLOWS are both 1 and NCURFMT_COMMON is 0, so a value of 1
    /// reads as either name.
    /// </summary>
    [Flags]
    internal enum NCURFMT
    {
        NCURFMT_SYMFOLLOWS = 1,
        NCURFMT_USESPACES = 2,
        NCURFMT_ISOSYMUSED = 4,
        NCURFMT_COMMON = 0,
        NCURFMT_CUSTOM = 1,
    }

    internal struct NFMT
    {
        public byte Digits;
        public byte Format;
        public byte Attributes;
        public byte Unused;
    }

    [Flags]
    internal enum NFMTATTR
    {
        NATTR_PUNCTUATED = 1,
        NATTR_PARENS = 2,
        NATTR_PERCENT = 4,
        NATTR_VARYING = 8,
    }

    internal enum NFMTFORMAT
    {
        NFMT_GENERAL = 0,
        NFMT_FIXED = 1,
        NFMT_SCIENTIFIC = 2,
        NFMT_CURRENCY = 3,
    }

    /// <summary>
    /// Header takes bytes 0-7 and each UNID 16 bytes, so View spans 8-23 and Note 24-39.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct NOTELINK
    {
        [FieldOffset(0)]
        public TIMEDATE Header;
        [FieldOffset(8)]
        public UNID View;
        [FieldOffset(24)]
        public UNID Note;
    }

    internal enum NOTES_COLOR
    {
        NOTES_COLOR_BLACK = 0,
        NOTES_COLOR_WHITE = 1,
        NOTES_COLOR_RED = 2,
        NOTES_COLOR_GREEN = 3,
        NOTES_COLOR_BLUE = 4,
        NOTES_COLOR_MAGENTA = 5,
        NOTES_COLOR_YELLOW = 6,
        NOTES_COLOR_CYAN = 7,
        NOTES_COLOR_DKRED = 8,
        NOTES_COLOR_DKGREEN = 9,
        NOTES_COLOR_DKBLUE = 10, // 0x0000000A
        NOTES_COLOR_DKMAGENTA = 11, // 0x0000000B
        NOTES_COLOR_DKYELLOW = 12, // 0x0000000C
        NOTES_COLOR_DKCYAN = 13, // 0x0000000D
        NOTES_COLOR_GRAY = 14, // 0x0000000E
        NOTES_COLOR_LTGRAY = 15, // 0x0000000F
    }

    public static class NotesApiAcl
    {
        public const ushort ACL_FLAG_AUTHOR_NOCREATE = 1;
        public const ushort ACL_FLAG_NODELETE = 4;
        public const ushort ACL_FLAG_CREATE_PRAGENT = 8;
        public const ushort ACL_FLAG_CREATE_PRFOLDER = 16;
        public const ushort ACL_FLAG_CREATE_FOLDER = 128;
        public const ushort ACL_FLAG_CREATE_LOTUSSCRIPT = 256;
        public const ushort ACL_FLAG_PUBLICREADER = 512;
        public const ushort ACL_FLAG_PUBLICWRITER = 1024;
        public const ushort ACL_FLAG_MONITORS_DISALLOWED = 2048;
        public const ushort ACL_FLAG_NOREPLICATE = 4096;
        public const ushort ACL_FLAG_ADMIN_READERAUTHOR = 16384;
        public const ushort ACL_FLAG_SERVER = 2;
        public const ushort ACL_FLAG_PERSON = 32;
        public const ushort ACL_FLAG_GROUP = 64;
        public const ushort ACL_FLAG_ADMIN_SERVER = 32768;
    }

    public static class NotesApiDxl
    {
        /// <summary>
        /// Native code calls back through this delegate, so the instance passed to an export call
        /// must stay referenced until that call returns; otherwise the garbage collector may
        /// collect it while nnotes.dll still holds the function pointer.
        /// </summary>
        public unsafe delegate void XML_WRITE_FUNCTION(byte* bytes, uint length, IntPtr expCtx);

        /// <summary>
        /// Pair each handle from DXLCreateExporter with DXLDeleteExporter, and check the ushort
        /// status that every call here returns.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort DXLCreateExporter(out IntPtr prethDXLExport);

        [DllImport("nnotes.dll")]
        internal static extern void DXLDeleteExporter(IntPtr hDXLExport);

        [DllImport("nnotes.dll")]
        internal static extern ushort DXLExportACL(IntPtr hDXLExport, NotesApiDxl.XML_WRITE_FUNCTION pDXLWriteFunc, IntPtr hDB, IntPtr pExAction);

        [DllImport("nnotes.dll")]
        internal static extern ushort DXLExportDatabase(IntPtr hDXLExport, NotesApiDxl.XML_WRITE_FUNCTION pDXLWriteFunc, IntPtr hDB, IntPtr pExAction);

        [DllImport("nnotes.dll")]
        internal static extern ushort DXLExportNote(IntPtr hDXLExport, NotesApiDxl.XML_WRITE_FUNCTION pDXLWriteFunc, IntPtr hNote, IntPtr pExAction);

        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort DXLSetExporterProperty(IntPtr hDXLExport, DXL_EXPORT_PROPERTY prop, void* propValue);

        /// <summary>
        /// A bool marshals by default as a 4-byte Win32 BOOL, passed here by reference.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort DXLSetExporterProperty(IntPtr hDXLExport, DXL_EXPORT_PROPERTY prop, ref bool propValue);

        /// <summary>
        /// No CharSet is set, so the string marshals as a null-terminated ANSI char*.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort DXLSetExporterProperty(IntPtr hDXLExport, DXL_EXPORT_PROPERTY prop, string propValue);
    }

    internal static class NotesApiNavigate
    {
        public const ushort NAVIGATE_CURRENT = 0;
        public const ushort NAVIGATE_PARENT = 3;
        public const ushort NAVIGATE_CHILD = 4;
        public const ushort NAVIGATE_NEXT_PEER = 5;
        public const ushort NAVIGATE_PREV_PEER = 6;
        public const ushort NAVIGATE_FIRST_PEER = 7;
        public const ushort NAVIGATE_LAST_PEER = 8;
        public const ushort NAVIGATE_CURRENT_MAIN = 11;
        public const ushort NAVIGATE_NEXT_MAIN = 12;
        public const ushort NAVIGATE_PREV_MAIN = 13;
        public const ushort NAVIGATE_NEXT_PARENT = 19;
        public const ushort NAVIGATE_PREV_PARENT = 20;
        public const ushort NAVIGATE_NEXT = 1;
        public const ushort NAVIGATE_PREV = 9;
        public const ushort NAVIGATE_ALL_DESCENDANTS = 17;
        public const ushort NAVIGATE_NEXT_UNREAD = 10;
        public const ushort NAVIGATE_NEXT_UNREAD_MAIN = 18;
        public const ushort NAVIGATE_PREV_UNREAD_MAIN = 34;
        public const ushort NAVIGATE_PREV_UNREAD = 21;
        public const ushort NAVIGATE_NEXT_SELECTED = 14;
        public const ushort NAVIGATE_PREV_SELECTED = 22;
        public const ushort NAVIGATE_NEXT_SELECTED_MAIN = 32;
        public const ushort NAVIGATE_PREV_SELECTED_MAIN = 33;
        public const ushort NAVIGATE_NEXT_EXPANDED = 15;
        public const ushort NAVIGATE_PREV_EXPANDED = 16;
        public const ushort NAVIGATE_NEXT_EXPANDED_UNREAD = 23;
        public const ushort NAVIGATE_PREV_EXPANDED_UNREAD = 24;
        public const ushort NAVIGATE_NEXT_EXPANDED_SELECTED = 25;
        public const ushort NAVIGATE_PREV_EXPANDED_SELECTED = 26;
        public const ushort NAVIGATE_NEXT_EXPANDED_CATEGORY = 27;
        public const ushort NAVIGATE_PREV_EXPANDED_CATEGORY = 28;
        public const ushort NAVIGATE_NEXT_EXP_NONCATEGORY = 39;
        public const ushort NAVIGATE_PREV_EXP_NONCATEGORY = 40;
        public const ushort NAVIGATE_NEXT_HIT = 29;
        public const ushort NAVIGATE_PREV_HIT = 30;
        public const ushort NAVIGATE_CURRENT_HIT = 31;
        public const ushort NAVIGATE_NEXT_SELECTED_HIT = 35;
        public const ushort NAVIGATE_PREV_SELECTED_HIT = 36;
        public const ushort NAVIGATE_NEXT_UNREAD_HIT = 37;
        public const ushort NAVIGATE_PREV_UNREAD_HIT = 38;
        public const ushort NAVIGATE_NEXT_CATEGORY = 41;
        public const ushort NAVIGATE_PREV_CATEGORY = 42;
        public const ushort NAVIGATE_NEXT_NONCATEGORY = 43;
        public const ushort NAVIGATE_PREV_NONCATEGORY = 44;
        /// <summary>
        /// NAVIGATE_MASK (127) covers every navigation code above, the largest being 44.
        /// READ_MASK_NOTEID (1) and SIGNAL_MORE_TO_DO (32) share numbers with NAVIGATE_NEXT and
        /// NAVIGATE_NEXT_SELECTED_MAIN, so a bare 1 or 32 does not say which is meant.
        /// </summary>
        public const ushort NAVIGATE_MASK = 127;
        public const ushort READ_MASK_NOTEID = 1;
        public const ushort SIGNAL_MORE_TO_DO = 32;
    }

    /// <summary>
    /// Numbered implicitly from 0; adding a member anywhere but the end shifts the values after it.
    /// </summary>
    public enum NotesFieldType
    {
        String,
        MultiString,
        DateTime,
        DateOnly,
        DateTimeRange,
        Number,
        NumberRange,
        Object,
        RichText,
        Undefined,
        Formula,
        Collation,
        ViewFormat,
        Signature,
        UserId,
        MultiUsers,
        Choice,
        MultiChoice,
    }

    /// <summary>
    /// 28 bytes: DBID (8), TIMEDATE (8), a uint Sequence at 16, then SequenceTime at 20-27.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct ORIGINATORID
    {
        [FieldOffset(0)]
        public DBID File;
        [FieldOffset(8)]
        public TIMEDATE Note;
        [FieldOffset(16)]
        public uint Sequence;
        [FieldOffset(20)]
        public TIMEDATE SequenceTime;
    }

    [Flags]
    internal enum OleFlags
    {
        OLEREC_FLAG_OBJECT = 1,
        OLEREC_FLAG_LINK = 2,
        OLEREC_FLAG_AUTOLINK = 4,
        OLEREC_FLAG_MANUALLINK = 8,
        OLEREC_FLAG_NEWOBJECT = 16, // 0x00000010
        OLEREC_FLAG_PASTED = 32, // 0x00000020
        OLEREC_FLAG_SAVEOBJWHENCHANGED = 64, // 0x00000040
        OLEREC_FLAG_NOVISUALIZE = 128, // 0x00000080
    }

    [Flags]
    internal enum PRETABLE_FLAG
    {
        CDPRETABLE_AUTO_CELL_WIDTH = 1,
        CDPRETABLE_DONTWRAP = 2,
        CDPRETABLE_DROPSHADOW = 4,
        CDPRETABLE_FIELDDRIVEN = 8,
        CDPRETABLE_V4SPACING = 16, // 0x00000010
        CDPRETABLE_USEBORDERCOLOR = 32, // 0x00000020
        CDPRETABLE_WIDTHSAMEASWINDOW = 64, // 0x00000040
        CDPRETABLE_SHOWTABS = 128, // 0x00000080
        CDPRETABLE_SHOWTABSONLEFT = 256, // 0x00000100
        CDPRETABLE_SHOWTABSONBOTTOM = 512, // 0x00000200
        CDPRETABLE_SHOWTABSONRIGHT = 1024, // 0x00000400
    }

    [Flags]
    internal enum ParagraphFlags
    {
        PABFLAG_PAGINATE_BEFORE = 1,
        PABFLAG_KEEP_WITH_NEXT = 2,
        PABFLAG_KEEP_TOGETHER = 4,
        PABFLAG_PROPAGATE = 8,
        PABFLAG_HIDE_RO = 16, // 0x00000010
        PABFLAG_HIDE_RW = 32, // 0x00000020
        PABFLAG_HIDE_PR = 64, // 0x00000040
        PABFLAG_DISPLAY_RM = 128, // 0x00000080
        PABFLAG_HIDE_UNLINK = 256, // 0x00000100
        PABFLAG_HIDE_CO = 512, // 0x00000200
        PABFLAG_BULLET = 1024, // 0x00000400
        PABFLAG_HIDE_IF = 2048, // 0x00000800
        PABFLAG_NUMBEREDLIST = 4096, // 0x00001000
        PABFLAG_HIDE_PV = 8192, // 0x00002000
        PABFLAG_HIDE_PVE = 16384, // 0x00004000
        PABFLAG_HIDE_NOTES = 32768, // 0x00008000
        /// <summary>
        /// PABFLAG_HIDEBITS is HIDE_NOTES|HIDE_RO (0x8000|0x10); PABGLAG_HIDEBITS_IP is
        /// HIDE_NOTES|HIDE_PVE (0x8000|0x4000).
        /// </summary>
        PABFLAG_HIDEBITS = 32784, // 0x00008010
        PABGLAG_HIDEBITS_IP = 49152, // 0x0000C000
    }

    [Flags]
    internal enum ParagraphFlags2
    {
        PABFLAG2_HIDE_WEB = 1,
        PABFLAG2_CHECKEDLIST = 2,
        PABFLAG2_LM_OFFSET = 4,
        PABFLAG2_LM_PERCENT = 8,
        PABFLAG2_FLLM_OFFSET = 16, // 0x00000010
        PABFLAG2_FLLM_PERCENT = 32, // 0x00000020
        PABFLAG2_RM_OFFSET = 64, // 0x00000040
        PABFLAG2_RM_PERCENT = 128, // 0x00000080
        PABFLAG2_LM_DEFAULT = 256, // 0x00000100
        PABFLAG2_FLLM_DEFAULT = 512, // 0x00000200
        PABFLAG2_RM_DEFAULT = 1024, // 0x00000400
        PABFLAG2_CIRCLELIST = 2048, // 0x00000800
        PABFLAG2_SQUARELIST = 4096, // 0x00001000
        PABFLAG2_UNCHECKEDLIST = 8192, // 0x00002000
        PABFLAG2_BIDI_RTLREADING = 16384, // 0x00004000
        PABFLAG2_MORE_FLAGS = 32768, // 0x00008000
        /// <summary>
        /// Same value as PABFLAG2_HIDE_WEB.
        /// </summary>
        PABFLAG2_HIDEBITS = 1,
        /// <summary>
        /// CHECKLIST is UNCHECKEDLIST|CHECKEDLIST (0x2000|2).
        /// </summary>
        PABFLAG2_CHECKLIST = 8194, // 0x00002002
        /// <summary>
        /// MARGIN_MASK 0x7FC is MARGIN_STYLES_MASK 0xFC plus MARGIN_DEFAULTS_MASK 0x700, bits 2 to
        /// 10.
        /// </summary>
        PABFLAG2_MARGIN_DEFAULTS_MASK = 1792, // 0x00000700
        PABFLAG2_MARGIN_MASK = 2044, // 0x000007FC
        PABFLAG2_MARGIN_STYLES_MASK = 252, // 0x000000FC
        /// <summary>
        /// These list styles combine CHECKEDLIST (2), CIRCLELIST (0x800) and SQUARELIST (0x1000);
        /// for example ALPHALOWERLIST is 0x1000|0x800|2. HasFlag(CIRCLELIST) is also true for three
        /// of them, so compare those three bits by equality.
        /// </summary>
        PABFLAG2_ROMANUPPERLIST = 2050, // 0x00000802
        PABFLAG2_ROMANLOWERLIST = 4098, // 0x00001002
        PABFLAG2_ALPHAUPPERLIST = 6144, // 0x00001800
        PABFLAG2_ALPHALOWERLIST = 6146, // 0x00001802
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct RECTSIZE
    {
        [FieldOffset(0)]
        public ushort width;
        [FieldOffset(2)]
        public ushort height;
    }

    /// <summary>
    /// 54 bytes: GLOBALINSTANCEID (20) at 0 and ORIGINATORID (28) at 20, so NoteClass starts at 20
    /// + 28 = 48, the two flag bytes sit at 50 and 51, and SummaryLength at 52.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 54)]
    internal struct SEARCH_MATCH
    {
        [FieldOffset(0)]
        public GLOBALINSTANCEID ID;
        [FieldOffset(20)]
        public ORIGINATORID OriginatorID;
        [FieldOffset(48)]
        public ushort NoteClass;
        [FieldOffset(50)]
        public byte SERetFlags;
        [FieldOffset(51)]
        public byte Privileges;
        [FieldOffset(52)]
        public ushort SummaryLength;
    }
}
