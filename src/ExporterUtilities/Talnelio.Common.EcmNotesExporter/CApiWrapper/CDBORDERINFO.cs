using System;
using System.Linq;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Size 58 is wSpares at 48 plus five 2-byte spares; Color must fit in bytes 42 to 47.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 58)]
    unsafe struct CDBORDERINFO
    {
        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public DWORD Flags;
        /* WORD: Border Width @ resolution specified in Width and Height,
         *       -= 1  thin line
         *       -= 2  medium thickness
         *       -= 3 thick
         *       -= SCM_RUNTIME_DRIVEN when run time driven
         *       -= Otherwise, by 100ths of a logical inch
         *  DWORD: Color
         *  WORD: BorderWidthType  = top/left/bottom/right mask
         *  WORD: DropShadowWidth = in Pixels
         *  WORD: InnerBorderWidth = in Pixels
         *  BYTE: Reserved = 0 if list is not used for shadow or no list given
         *     else 8-bit RGB indexed list of shadow colors = BYTE for each point
         *     first byte in list = color of InnerBorder
         *     second byte = corner border color
         *     third through n = 9-color of drop shadow by pixel
         */
        
        [FieldOffset(8)]
        public WORD BorderStyle; // SetBorderStyle enums

        /// <summary>
        /// Top, Left, Bottom, Right order is fixed by offsets 10 to 16; the Inner and Outer groups
        /// at 26 to 40 use the same order.
        /// </summary>
        [FieldOffset(10)]
        public WORD BorderWidthTop;
        [FieldOffset(12)]
        public WORD BorderWidthLeft;
        [FieldOffset(14)]
        public WORD BorderWidthBottom;
        [FieldOffset(16)]
        public WORD BorderWidthRight;

        // BW_FIELD_TOP   =
        //       the top border is design time specified, ignore the top
        //       border from the original BorderStyle, else revert to
        //       the original BorderStyle setting
        // BW_FIELD_LEFT  =
        //       the left border is design time specified, ignore the left
        //       border from the original BorderStyle, else revert to
        //       the original BorderStyle setting
        // BW_FIELD_BOTTOM=
        //       the bottom border is design time specified, ignore the
        //       bottom border from the original BorderStyle, else revert to
        //       the original BorderStyle setting
        // BW_FIELD_RIGHT =
        //       the right border is design time specified, ignore the
        //       right border from the original BorderStyle, else revert to
        //       the original BorderStyle setting
        [FieldOffset(18)]
        public DWORD dwSpare;

        // field only used by Win32 client
        [FieldOffset(22)]
        public WORD BorderFlags;

        // all measurements in this structure are in pixels
        [FieldOffset(24)]
        public WORD DropShadowWidth;
        [FieldOffset(26)]
        public WORD InnerWidthTop;
        [FieldOffset(28)]
        public WORD InnerWidthLeft;
        [FieldOffset(30)]
        public WORD InnerWidthBottom;
        [FieldOffset(32)]
        public WORD InnerWidthRight;
        [FieldOffset(34)]
        public WORD OuterWidthTop;
        [FieldOffset(36)]
        public WORD OuterWidthLeft;
        [FieldOffset(38)]
        public WORD OuterWidthBottom;
        [FieldOffset(40)]
        public WORD OuterWidthRight;

        [FieldOffset(42)]
        public COLOR_VALUE Color;

        /// <summary>
        /// A fixed buffer needs the unsafe struct; the five WORDs fill bytes 48 to 57.
        /// </summary>
        [FieldOffset(48)]
        public fixed ushort wSpares[5];
    }
}
