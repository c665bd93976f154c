/*
 * Mirrors a native C API's byte-level record structures and the flag and code enums that go with
 * them, laid out for exchange with unmanaged memory. Most structs fix each field at an explicit
 * byte offset, often unaligned (a UInt32 at offset 6 or 31). No padding is added, so the managed
 * bytes line up with a packed native layout. Two structs get the same effect with sequential
 * layout and Pack = 1. The rest use default sequential layout. Record structs start with a WSIG,
 * LSIG or BSIG header, and the offset of the next field shows how wide each header is taken to be:
 * 4, 6 and 2 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Most offsets here are unaligned (UInt32 fields at 6, 10, 14, 31, 35, 39 and 43). Changing a
    /// field's type does not move the fields after it, so every later offset must be edited by
    /// hand. For example, widening NumSymFlags at 5 to UInt16 would overlap DecimalSymLength at 6.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDEXT2FIELD
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.Byte NumSymPref;
        [FieldOffset(5)]
        public System.Byte NumSymFlags;
        /// <summary>
        /// The struct holds only the three symbol lengths, with no buffer for the symbols
        /// themselves, so whatever they measure lies outside the 80 bytes these fields cover.
        /// </summary>
        [FieldOffset(6)]
        public System.UInt32 DecimalSymLength;
        [FieldOffset(10)]
        public System.UInt32 MilliSepSymLength;
        [FieldOffset(14)]
        public System.UInt32 NegativeSymLength;
        [FieldOffset(18)]
        public System.UInt16 MilliGroupSize;
        [FieldOffset(20)]
        public System.UInt16 VerticalSpacing;
        [FieldOffset(22)]
        public System.UInt16 HorizontalSpacing;
        [FieldOffset(24)]
        public System.UInt16 Unused2;
        [FieldOffset(26)]
        public System.UInt16 FirstFieldLimitType;
        [FieldOffset(28)]
        public System.Byte CurrencyPref;
        [FieldOffset(29)]
        public System.Byte CurrencyType;
        [FieldOffset(30)]
        public System.Byte CurrencyFlags;
        [FieldOffset(31)]
        public System.UInt32 CurrencySymLength;
        [FieldOffset(35)]
        public System.UInt32 ISOCountry;
        [FieldOffset(39)]
        public System.UInt32 Unused3;
        [FieldOffset(43)]
        public System.UInt32 Unused4;
        [FieldOffset(47)]
        public System.Byte DTPref;
        [FieldOffset(48)]
        public System.UInt32 DTFlags;
        [FieldOffset(52)]
        public System.UInt32 DTFlags2;
        [FieldOffset(56)]
        public System.Byte DTDOWFmt;
        [FieldOffset(57)]
        public System.Byte DTYearFmt;
        [FieldOffset(58)]
        public System.Byte DTMonthFmt;
        [FieldOffset(59)]
        public System.Byte DTDayFmt;
        [FieldOffset(60)]
        public System.Byte DTDsep1Len;
        [FieldOffset(61)]
        public System.Byte DTDsep2Len;
        [FieldOffset(62)]
        public System.Byte DTDsep3Len;
        [FieldOffset(63)]
        public System.Byte DTTsepLen;
        [FieldOffset(64)]
        public System.Byte DTDShow;
        [FieldOffset(65)]
        public System.Byte DTDSpecial;
        [FieldOffset(66)]
        public System.Byte DTTShow;
        [FieldOffset(67)]
        public System.Byte DTTZone;
        [FieldOffset(68)]
        public System.UInt32 Unused5;
        [FieldOffset(72)]
        public System.Byte ECFlags;
        [FieldOffset(73)]
        public System.Byte Unused612;
        [FieldOffset(74)]
        public System.UInt16 wCharacters;
        [FieldOffset(76)]
        public System.UInt16 wInputEnabledLen;
        [FieldOffset(78)]
        public System.UInt16 wIMGroupFormulaLen;
    }

    /// <summary>
    /// Declared public, unlike its neighbours. It covers 20 bytes: a 4-byte header, two 32-bit flag
    /// words at 4 and 8, and four 16-bit words from 12 to 18.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CDEXTFIELD
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt32 Flags1;
        [FieldOffset(8)]
        public System.UInt32 Flags2;
        [FieldOffset(12)]
        public System.UInt16 EntryHelper;
        [FieldOffset(14)]
        public System.UInt16 EntryDBNameLen;
        [FieldOffset(16)]
        public System.UInt16 EntryViewNameLen;
        [FieldOffset(18)]
        public System.UInt16 EntryColumnNumber;
    }

    /// <summary>
    /// Backed by long because FEXT_KEYWORDS_UI_LIST (0x80000000) does not fit in int, so comparing
    /// with a UInt32 word needs a cast. The enum mixes single bits, multi-bit masks and plain shift
    /// counts.
    /// </summary>
    [FlagsAttribute()]
    internal enum CDEXTFIELD_FLAGS1 : long
    {
        FEXT_LOOKUP_EACHCHAR = 0x00010000,

        FEXT_KWSELRECALC = 0x00020000,

        FEXT_KWHINKYMINKY = 0x00040000,

        FEXT_AFTERVALIDATION = 0x00080000,

        FEXT_ACCEPT_CARET = 0x00100000,

        /// <summary>
        /// This is a shift count, not a bit. Decode the column count as (value &amp;
        /// FEXT_KEYWORD_COLS_MASK) &gt;&gt; 25: for 0x04000000 that gives 2, and the three-bit mask
        /// caps the result at 7. ORing 25 into a flag word would set bits 0, 3 and 4.
        /// </summary>
        FEXT_KEYWORD_COLS_SHIFT = 25,

        FEXT_KEYWORD_COLS_MASK = 0x0E000000,

        /// <summary>
        /// This value is zero, so a bitwise AND never detects it and Enum.HasFlag always returns
        /// true for it. Mask with FEXT_KEYWORD_FRAME_MASK and compare instead: 0x20000000 masked
        /// and shifted right by 28 gives 2, the value of FRAME_NONE.
        /// </summary>
        FEXT_KEYWORD_FRAME_3D = 0x00000000,

        FEXT_KEYWORD_FRAME_STANDARD = 0x10000000,

        FEXT_KEYWORD_FRAME_NONE = 0x20000000,

        FEXT_KEYWORD_FRAME_MASK = 0x30000000,

        FEXT_KEYWORD_FRAME_SHIFT = 28,

        FEXT_KEYWORDS_UI_COMBO = 0x40000000,

        FEXT_KEYWORDS_UI_LIST = 0x80000000,
    }

    /// <summary>
    /// Each name is one distinct bit, but bits such as 0x1000, 0x2000 and 0x00010000 to 0x00080000
    /// have no name. ToString on a value that sets any of them prints the number instead of names.
    /// </summary>
    [FlagsAttribute()]
    internal enum CDEXTFIELD_FLAGS2 : uint
    {
        FEXT_KW_CHOICE_RECALC = 0x00000001,

        FEXT_HTML_IN_FIELDDEF = 0x00000002,

        FEXT_HIDEDELIMITERS = 0x00000004,

        FEXT_KW_RTL_READING_ORDER = 0x00000008,

        FEXT_ALLOWTABBINGOUT = 0x00000010,

        FEXT_PASSWORD = 0x00000020,

        FEXT_USEAPPLETINBROWSER = 0x00000040,

        FEXT_CONTROL = 0x00000080,

        FEXT_LITERALIZE = 0x00000100,

        FEXT_CONTROLDYNAMIC = 0x00000200,

        FEXT_RUNEXITINGONCHANGE = 0x00000400,

        FEXT_TIMEZONE = 0x00000800,

        FEXT_PROPORTIONALHEIGHT = 0x00004000,

        FEXT_PROPORTIONALWIDTH = 0x00008000,

        FEXT_COLOR = 0x00100000,

        FEXT_SHOWIMSTATUS = 0x02000000,
    }

    /// <summary>
    /// Default sequential layout with only byte-sized members, so there is no padding: 2 bytes
    /// followed by a 32-byte inline Name buffer, 34 bytes in total. Name always occupies all 32
    /// bytes, and indexing it needs an unsafe context.
    /// </summary>
    internal unsafe struct CDFACE
    {
        public System.Byte Face;
        public System.Byte Family;
        public fixed byte Name[32];
    }

    /// <summary>
    /// No StructLayout attribute, so default sequential layout with natural alignment applies. Its
    /// size and field positions depend on the nested NFMT, TFMT and FONTID types rather than on
    /// stated offsets.
    /// </summary>
    internal struct CDFIELD
    {
        public WSIG Header;
        public System.UInt16 Flags;
        public System.UInt16 DataType;
        public System.UInt16 ListDelim;
        public NFMT NumberFormat;
        public TFMT TimeFormat;
        public FONTID FontID;
        /// <summary>
        /// These seven UInt16 fields hold lengths and a tab order only; the struct carries none of
        /// the data the lengths measure.
        /// </summary>
        public System.UInt16 DVLength;
        public System.UInt16 ITLength;
        public System.UInt16 TabOrder;
        public System.UInt16 IVLength;
        public System.UInt16 NameLength;
        public System.UInt16 DescLength;
        public System.UInt16 TextValueLength;
    }

    internal struct CDFONTTABLE
    {
        public WSIG Header;
        public System.UInt16 Fonts;
    }

    /// <summary>
    /// The header is taken as six bytes because DestSize starts at 6. The two 4-byte RECTSIZE
    /// values are followed by an 8-byte CROPRECT at 14, which places fResize at 22, then two single
    /// bytes and a reserved word.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDGRAPHIC
    {
        [FieldOffset(0)]
        public LSIG Header;
        [FieldOffset(6)]
        public RECTSIZE DestSize;
        [FieldOffset(10)]
        public RECTSIZE CropSize;
        [FieldOffset(14)]
        public CROPRECT CropOffset;
        [FieldOffset(22)]
        public System.UInt16 fResize;
        [FieldOffset(24)]
        public System.Byte Version;
        [FieldOffset(25)]
        public System.Byte bFlags;
        [FieldOffset(26)]
        public System.UInt16 wReserved;
    }

    /// <summary>
    /// Flags is a UInt32 at offset 6, two bytes past a four-byte boundary. Only the explicit offset
    /// keeps it there; default layout would pad it to 8 and move DataLength.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct CDHOTSPOTBEGIN
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 Type;
        [FieldOffset(6)]
        public System.UInt32 Flags;
        [FieldOffset(10)]
        public System.UInt16 DataLength;
    }

    /// <summary>
    /// Consists of its two-byte header alone.
    /// </summary>
    internal struct CDHOTSPOTEND
    {
        public BSIG Header;
    }

    /// <summary>
    /// Covers 28 bytes. After the 16-bit Width and Height, the four 32-bit fields all fall on
    /// four-byte boundaries (12, 16, 20, 24).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDIMAGEHEADER
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 UnUsed;
        [FieldOffset(6)]
        public System.UInt16 ImageType;
        [FieldOffset(8)]
        public System.UInt16 Width;
        [FieldOffset(10)]
        public System.UInt16 Height;
        [FieldOffset(12)]
        public System.UInt32 ImageDataSize;
        [FieldOffset(16)]
        public System.UInt32 SegCount;
        [FieldOffset(20)]
        public System.UInt32 Flags;
        [FieldOffset(24)]
        public System.UInt32 Reserved;
    }

    /// <summary>
    /// Size = 10 states the total outright, matching the six-byte header plus the 16-bit DataSize
    /// and SegSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 10)]
    internal struct CDIMAGESEGMENT
    {
        [FieldOffset(0)]
        public LSIG Header;
        [FieldOffset(6)]
        public System.UInt16 DataSize;
        [FieldOffset(8)]
        public System.UInt16 SegSize;
    }

    /// <summary>
    /// FONTID is given four bytes (4 to 8), and EcStyle four bytes (20 to 24). NameLength and
    /// FormatLength are single bytes, so neither can exceed 255.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct CDINFOPATHFIELD
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public FONTID FontID;
        [FieldOffset(8)]
        public System.Byte NameLength;
        [FieldOffset(9)]
        public System.Byte FormatLength;
        [FieldOffset(10)]
        public System.UInt16 Width;
        [FieldOffset(12)]
        public System.UInt16 Height;
        [FieldOffset(14)]
        public System.Byte IpFieldType;
        [FieldOffset(15)]
        public System.Byte IpTextFieldType;
        [FieldOffset(16)]
        public System.UInt16 NoOfKeywords;
        [FieldOffset(18)]
        public System.Byte MultiValue;
        [FieldOffset(19)]
        public System.Byte FitToWindow;
        [FieldOffset(20)]
        public EC_STYLE EcStyle;
        [FieldOffset(24)]
        public System.UInt16 ComputedFieldLength;
    }

    /// <summary>
    /// Keywords and Flags are both UInt16. CDKEYWORD_TYPE below is backed by ushort, so a direct
    /// cast converts between that enum and this width.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDKEYWORD
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public FONTID FontID;
        [FieldOffset(8)]
        public System.UInt16 Keywords;
        [FieldOffset(10)]
        public System.UInt16 Flags;
    }

    /// <summary>
    /// Mixes one bit, masks and shift counts. CDKEYWORD_COLS_SHIFT and CDKEYWORD_RADIO share the
    /// value 1, so a comparison or ToString cannot tell the two names apart. Example: for 0x0016,
    /// columns = (0x16 &amp; 0x0E) &gt;&gt; 1 = 3, frame = (0x16 &amp; 0x30) &gt;&gt; 4 = 1
    /// (STANDARD), and the radio bit is clear.
    /// </summary>
    [FlagsAttribute()]
    internal enum CDKEYWORD_TYPE : ushort
    {
        CDKEYWORD_RADIO = 0x0001,

        CDKEYWORD_COLS_SHIFT = 1,

        CDKEYWORD_COLS_MASK = 0x000E,

        /// <summary>
        /// Zero, like FEXT_KEYWORD_FRAME_3D, so test it by masking with CDKEYWORD_FRAME_MASK and
        /// comparing for equality.
        /// </summary>
        CDKEYWORD_FRAME_3D = 0x0000,

        CDKEYWORD_FRAME_STANDARD = 0x0010,

        CDKEYWORD_FRAME_NONE = 0x0020,

        CDKEYWORD_FRAME_MASK = 0x0030,

        CDKEYWORD_FRAME_SHIFT = 4,

        CDKEYWORD_KEYWORD_RTL = 0x0040,

        CDKEYWORD_RO_ACTIVE = 0x0080,
    }

    /// <summary>
    /// Size = 28: a 2-byte header, three 16-bit words, a 32-bit Flags at 8, wGridSize at 12, and 14
    /// reserved bytes ending at 28.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal unsafe struct CDLAYOUT
    {
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public System.UInt16 wLeft;
        [FieldOffset(4)]
        public System.UInt16 wWidth;
        [FieldOffset(6)]
        public System.UInt16 wHeight;
        [FieldOffset(8)]
        public System.UInt32 Flags;
        [FieldOffset(12)]
        public System.UInt16 wGridSize;
        [FieldOffset(14)]
        public fixed byte Reserved[14];
    }

    /// <summary>
    /// ElementHeader spans 20 bytes (2 to 22). bFieldType sits at 26, and the 16 reserved bytes
    /// start at the odd offset 27 and end at 43. No Size is stated.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct CDLAYOUTFIELD
    {
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public ELEMENTHEADER ElementHeader;
        [FieldOffset(22)]
        public System.UInt32 Flags;
        [FieldOffset(26)]
        public System.Byte bFieldType;
        [FieldOffset(27)]
        public fixed byte Reserved1[16];
    }

    /// <summary>
    /// Pack = 1 places the fields back to back with no padding. With a 2-byte header and a 20-byte
    /// ElementHeader, Flags lands at 22, the same offset as in CDLAYOUTFIELD, followed by 16
    /// reserved bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct CDLAYOUTTEXT
    {
        public BSIG Header;
        public ELEMENTHEADER ElementHeader;
        public System.UInt32 Flags;
        public fixed byte Reserved[16];
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct CDLINK2
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 LinkID;
    }

    /// <summary>
    /// No Size is stated, so the total length follows from the size of NOTELINK placed at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDLINKEXPORT2
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public NOTELINK NoteLink;
    }

    /// <summary>
    /// Size = 18, with the 32-bit Flags unaligned at 6. The three name lengths at 12, 14 and 16 are
    /// counts only; no text is held here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 18)]
    internal unsafe struct CDOLEBEGIN
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 Version;
        [FieldOffset(6)]
        public System.UInt32 Flags;
        [FieldOffset(10)]
        public System.UInt16 ClipFormat;
        [FieldOffset(12)]
        public System.UInt16 AttachNameLength;
        [FieldOffset(14)]
        public System.UInt16 ClassNameLength;
        [FieldOffset(16)]
        public System.UInt16 TemplateNameLength;
    }

    /// <summary>
    /// Tab is an inline array of 20 UInt16 values, 40 bytes from 22 to 62, and needs an unsafe
    /// context to index. Tabs at 20 is a separate word. TabTypes at 64 and Flags2 at 68 bring the
    /// total to the declared 70.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 70)]
    internal unsafe struct CDPABDEFINITION
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 PABID;
        [FieldOffset(6)]
        public System.UInt16 JustifyMode;
        [FieldOffset(8)]
        public System.UInt16 LineSpacing;
        [FieldOffset(10)]
        public System.UInt16 ParagraphSpacingBefore;
        [FieldOffset(12)]
        public System.UInt16 ParagraphSpacingAfter;
        [FieldOffset(14)]
        public System.UInt16 LeftMargin;
        [FieldOffset(16)]
        public System.UInt16 RightMargin;
        [FieldOffset(18)]
        public System.UInt16 FirstLineLeftMargin;
        [FieldOffset(20)]
        public System.UInt16 Tabs;
        [FieldOffset(22)]
        public fixed ushort Tab[20];
        [FieldOffset(62)]
        public System.UInt16 Flags;
        [FieldOffset(64)]
        public System.UInt32 TabTypes;
        [FieldOffset(68)]
        public System.UInt16 Flags2;
    }

    /// <summary>
    /// Six bytes: a 2-byte header followed by two 16-bit IDs.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDPABFORMULAREF
    {
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public System.UInt16 SourcePABID;
        [FieldOffset(4)]
        public System.UInt16 DestPABID;
    }

    /// <summary>
    /// The 8 reserved bytes run from 6 to 14.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct CDPABHIDE
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt16 PABID;
        [FieldOffset(6)]
        public fixed byte Reserved[8];
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct CDPABREFERENCE
    {
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public System.UInt16 PABID;
    }

    /// <summary>
    /// Consists of its six-byte header alone.
    /// </summary>
    internal struct CDPATTERNTABLE
    {
        public LSIG Header;
    }

    /// <summary>
    /// Pack = 1 removes padding. With a 4-byte header and the 6-byte COLOR_VALUE, the fields sum
    /// exactly to the stated 44: 4+4+1+1+4+4+1+1+2+2+4+4+6+2+2+2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1, Size = 44)]
    internal struct CDPRETABLEBEGIN
    {
        public WSIG Header;
        public System.UInt32 Flags;
        public System.Byte Rows;
        public System.Byte Columns;
        public System.UInt32 ColumnSizingBits1;
        public System.UInt32 ColumnSizingBits2;
        public System.Byte ViewerType;
        public System.Byte Spare;
        public System.UInt16 MinRowHeight;
        public System.UInt16 Spares;
        public System.UInt32 StyleColor1;
        public System.UInt32 StyleColor2;
        public COLOR_VALUE InnerBorderColor;
        public System.UInt16 NameLength;
        public System.UInt16 ImagePacketLength;
        public System.UInt16 RowLabelDataLength;
    }

    /// <summary>
    /// Size = 26, ending in 8 reserved bytes from 18. Type and ResourceClass are UInt16, while
    /// CDRESOURCE_TYPE is uint and CDRESOURCE_CLASS is int, so moving between them takes explicit
    /// casts.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 26)]
    internal unsafe struct CDRESOURCE
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public System.UInt32 Flags;
        [FieldOffset(8)]
        public System.UInt16 Type;
        [FieldOffset(10)]
        public System.UInt16 ResourceClass;
        [FieldOffset(12)]
        public System.UInt16 Length1;
        [FieldOffset(14)]
        public System.UInt16 ServerHintLength;
        [FieldOffset(16)]
        public System.UInt16 FileHintLength;
        [FieldOffset(18)]
        public fixed byte Reserved[8];
    }

    /// <summary>
    /// Sequential codes, not bits, so compare with equality. CDRESOURCE_CLASS_UNKNOWN (0) and
    /// CDRESOURCE_UNKNOWN (23) are different values, and a check for one does not match the other.
    /// </summary>
    internal enum CDRESOURCE_CLASS : int
    {
        CDRESOURCE_CLASS_UNKNOWN = 0,

        CDRESOURCE_CLASS_DOCUMENT = 1,

        CDRESOURCE_CLASS_VIEW = 2,

        CDRESOURCE_CLASS_FORM = 3,

        CDRESOURCE_CLASS_NAVIGATOR = 4,

        CDRESOURCE_CLASS_DATABASE = 5,

        CDRESOURCE_CLASS_FRAMESET = 6,

        CDRESOURCE_CLASS_PAGE = 7,

        CDRESOURCE_CLASS_IMAGE = 8,

        CDRESOURCE_CLASS_ICON = 9,

        CDRESOURCE_CLASS_HELPABOUT = 10,

        CDRESOURCE_CLASS_HELPUSING = 11,

        CDRESOURCE_CLASS_SERVER = 12,

        CDRESOURCE_CLASS_APPLET = 13,

        CDRESOURCE_CLASS_FORMULA = 14,

        CDRESOURCE_CLASS_AGENT = 15,

        CDRESOURCE_CLASS_FILE = 16,

        CDRESOURCE_CLASS_FILEATTACHMENT = 17,

        CDRESOURCE_CLASS_OLEEMBEDDING = 18,

        CDRESOURCE_CLASS_SHAREDIMAGE = 19,

        CDRESOURCE_CLASS_FOLDER = 20,

        CDRESOURCE_CLASS_PORTFOLIO = 21,

        CDRESOURCE_CLASS_OUTLINE = 22,

        CDRESOURCE_UNKNOWN = 23,
    }

    /// <summary>
    /// Bit values without the Flags attribute, so ToString on a combination prints the number.
    /// RESOURCE_HAS_FORMULA shares the value 1, and which of the two names ToString returns for 1
    /// is not fixed.
    /// </summary>
    internal enum CDRESOURCE_FLAGS : uint
    {
        CDRESOURCE_FLAGS_FORMULA = 0x00000001,
        RESOURCE_HAS_FORMULA = CDRESOURCE_FLAGS_FORMULA,

        CDRESOURCE_FLAGS_NOTELINKINLINE = 0x00000002,

        CDRESOURCE_FLAGS_ABSOLUTE = 0x00000004,

        CDRESOURCE_FLAGS_USEHINTFIRST = 0x00000008,

        CDRESOURCE_FLAGS_CANNEDIMAGE = 0x00000010,

        CDRESOURCE_FLAGS_PRIVATE_DATABASE = 0x00000020,

        CDRESOURCE_FLAGS_PRIVATE_DESKTOP = 0x00000040,

        CDRESOURCE_FLAGS_REPLICA_WILDCARD = 0x00000080,

        CDRESOURCE_FLAGS_SIMPLE = 0x00000100,

        CDRESOURCE_FLAGS_DESIGN_MODE = 0x00000200,

        /// <summary>
        /// The four reserved names fill the top nibble; 0x80000000 is the reason this enum needs
        /// uint backing.
        /// </summary>
        CDRESOURCE_FLAGS_RESERVED1 = 0x10000000,

        CDRESOURCE_FLAGS_RESERVED2 = 0x20000000,

        CDRESOURCE_FLAGS_RESERVED3 = 0x40000000,

        CDRESOURCE_FLAGS_RESERVED4 = 0x80000000,
    }

    /// <summary>
    /// Despite the Flags attribute, these are codes 0 to 7, not independent bits. A test like
    /// (value &amp; CDRESOURCE_TYPE_URL) != 0 is also true for 3, 5 and 7, so compare with ==.
    /// EXTFILE and EXTREF are aliases of 1 and 3.
    /// </summary>
    [FlagsAttribute()]
    internal enum CDRESOURCE_TYPE : uint
    {
        CDRESOURCE_TYPE_EMPTY = 0,

        CDRESOURCE_TYPE_URL = 0x00000001,
        EXTFILE = CDRESOURCE_TYPE_URL,

        CDRESOURCE_TYPE_NOTELINK = 0x00000002,

        CDRESOURCE_TYPE_NAMEDELEMENT = 0x00000003,
        EXTREF = CDRESOURCE_TYPE_NAMEDELEMENT,

        CDRESOURCE_TYPE_NOTEIDLINK = 0x00000004,

        CDRESOURCE_TYPE_ACTION = 0x00000005,

        CDRESOURCE_TYPE_NAMEDITEMELEMENT = 0x00000006,

        CDRESOURCE_TYPE_RESERVERS = 0x00000007,
    }

    /// <summary>
    /// Default sequential layout: the header followed by five 32-bit words.
    /// </summary>
    internal struct CDSTORAGELINK
    {
        public WSIG Header;
        public System.UInt32 StorageType;
        public System.UInt32 LoadType;
        public System.UInt32 Flags;
        public System.UInt32 DataLength;
        public System.UInt32 Reserved;
    }

    internal struct CDTABLEBEGIN
    {
        public BSIG Header;
        public System.UInt16 LeftMargin;
        public System.UInt16 HorizInterCellSpace;
        public System.UInt16 VertInterCellSpace;
        public System.UInt16 V4HorizInterCellSpace;
        public System.UInt16 V4VertInterCellSpace;
        public System.UInt16 Flags;
    }

    /// <summary>
    /// Row, Column, RowSpan and ColumnSpan are single bytes, so each ranges from 0 to 255.
    /// </summary>
    internal struct CDTABLECELL
    {
        public BSIG Header;
        public System.Byte Row;
        public System.Byte Column;
        public System.UInt16 LeftMargin;
        public System.UInt16 RightMargin;
        public System.UInt16 FractionalWidth;
        public System.Byte Border;
        public System.Byte Flags;
        public System.UInt16 v42Border;
        public System.Byte RowSpan;
        public System.Byte ColumnSpan;
        public System.UInt16 BackgroundColor;
    }

    /// <summary>
    /// Size = 6 covers the 2-byte header and a 32-bit Spare at the unaligned offset 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 6)]
    internal struct CDTABLEEND
    {
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public System.UInt32 Spare;
}

    internal struct CDTEXT
    {
        public WSIG Header;
        public FONTID FontID;
    }

    /// <summary>
    /// Holds the same two members as CDTEXT, but at explicit offsets, so FONTID starts exactly at
    /// 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CDUTFFORMATTER
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public FONTID FontID;
    }

    /// <summary>
    /// Size = 22. MappingMode, XExt and YExt are signed Int16 values, unlike the unsigned words
    /// elsewhere. MetaFileSize is 32-bit at 16 and SegmentCount 16-bit at 20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size= 22)]
    internal struct CDWINMETAHEADER
    {
        [FieldOffset(0)]
        public LSIG Header;
        [FieldOffset(6)]
        public System.Int16 MappingMode;
        [FieldOffset(8)]
        public System.Int16 XExt;
        [FieldOffset(10)]
        public System.Int16 YExt;
        [FieldOffset(12)]
        public RECTSIZE OriginalDisplaySize;
        [FieldOffset(16)]
        public System.UInt32 MetaFileSize;
        [FieldOffset(20)]
        public System.UInt16 SegmentCount;
    }

    /// <summary>
    /// Same shape as CDIMAGESEGMENT: a six-byte header and two 16-bit words in a declared size of
    /// 10.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 10)]
    internal struct CDWINMETASEG
    {
        [FieldOffset(0)]
        public LSIG Header;
        [FieldOffset(6)]
        public System.UInt16 DATASIZE;
        [FieldOffset(8)]
        public System.UInt16 SEGSIZE;
    }

    /// <summary>
    /// The two private bytes have no accessor, yet they still fill offsets 2 and 3, so Tumbler
    /// starts at 4 and the struct spans 2+1+1+128 = 132 bytes. Tumbler0 reads and writes element 0
    /// through a property instead of indexing the fixed buffer.
    /// </summary>
    internal unsafe struct COLLECTIONPOSITION
    {
        public System.UInt16 Level;
        private System.Byte MinLevel;
        private System.Byte MaxLevel;
        public fixed uint Tumbler[32];
        public uint Tumbler0 { get { return Tumbler[0]; } set { Tumbler[0] = value; } }
    }

    /// <summary>
    /// Six bytes: a 16-bit Flags word followed by four component bytes. It fills 6 of the 44 bytes
    /// in CDPRETABLEBEGIN.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct COLOR_VALUE
    {
        [FieldOffset(0)]
        public System.UInt16 Flags;
        [FieldOffset(2)]
        public System.Byte Component1;
        [FieldOffset(3)]
        public System.Byte Component2;
        [FieldOffset(4)]
        public System.Byte Component3;
        [FieldOffset(5)]
        public System.Byte Component4;
    }

    /// <summary>
    /// Bit 1 has no name. The four reserved bits 12 to 15 add up to 0xF000, which equals
    /// COLOR_VALUE_FLAGS_APPLICATION_MASK. Example: 0x9001 &amp; 0xF000 = 0x9000 (RESERVED1 and
    /// RESERVED4), and ISRGB is also set.
    /// </summary>
    [FlagsAttribute()]
    internal enum COLOR_VALUE_FLAGS : int
    {
        COLOR_VALUE_FLAGS_ISRGB = (1 << 0),

        COLOR_VALUE_FLAGS_NOCOLOR = (1 << 2),

        COLOR_VALUE_FLAGS_SYSTEMCOLOR = (1 << 3),

        COLOR_VALUE_FLAGS_HASGRADIENT = (1 << 4),

        COLOR_VALUE_FLAGS_APPLICATION_MASK = (unchecked((int)0x0000F000)),

        COLOR_VALUE_FLAGS_RESERVED1 = (1 << 15),

        COLOR_VALUE_FLAGS_RESERVED2 = (1 << 14),

        COLOR_VALUE_FLAGS_RESERVED3 = (1 << 13),

        COLOR_VALUE_FLAGS_RESERVED4 = (1 << 12),
    }

    /// <summary>
    /// All four edges are unsigned 16-bit values, so none can be negative. Size = 8 matches the
    /// four words.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size=8)]
    internal struct CROPRECT
    {
        [FieldOffset(0)]
        public System.UInt16 left;
        [FieldOffset(2)]
        public System.UInt16 top;
        [FieldOffset(4)]
        public System.UInt16 right;
        [FieldOffset(6)]
        public System.UInt16 bottom;
    }

    /// <summary>
    /// Format identifiers for auto clipboard transfer.
    /// </summary>
    internal enum ClipboardFormat : int
    {
        /// <summary>
        /// Code 5 has no name, so casting 5 to this enum gives a value that ToString prints as the
        /// number.
        /// </summary>
        DDEFORMAT_TEXT = 1,
        DDEFORMAT_METAFILE = 2,
        DDEFORMAT_BITMAP = 3,
        DDEFORMAT_RTF = 4,
        DDEFORMAT_OWNERLINK = 6,
        DDEFORMAT_OBJECTLINK = 7,
        DDEFORMAT_NATIVE = 8,
        DDEFORMAT_ICON = 9
    }

    /// <summary>
    /// Database identifier.
    /// </summary>
    public struct DBID
    {
        /// <summary>
        /// Two 32-bit words in default layout, 8 bytes in total; public, like CDEXTFIELD.
        /// </summary>
        public uint Innards0;
        public uint Innards1;
    }

    /// <summary>
    /// Size = 20. Flags at 8 shows that TIMEDATE is taken as 8 bytes, so the second TIMEDATE at 12
    /// ends exactly at 20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal struct DBREPLICAINFO
    {
        [FieldOffset(0)]
        public TIMEDATE ID;

        [FieldOffset(8)]
        public System.UInt16 Flags;
        [FieldOffset(10)]
        public System.UInt16 CutoffInterval;
        [FieldOffset(12)]
        public TIMEDATE Cutoff;
    }
}
