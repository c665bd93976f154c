/*
 * Explicit-layout button record: a WSIG header, then 16-bit flags, width, height and line count,
 * and a FONTID at byte 12.
 */
using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit)]
    struct CDBUTTON
    {
        internal static class CDBUTTONFlags
        {
            /// <summary>
            /// Same bit as BUTTON_RUNFLAG_FIXED, 0x0200, cast to WORD so it has the same type as
            /// Flags.
            /// </summary>
            public const WORD CDBUTTON_FLAGS_SHOW_WIDTH_HEIGHT = (WORD)BUTTON_FLAGS.BUTTON_RUNFLAG_FIXED;
        }

        [FieldOffset(0)]
        public WSIG Header;
        [FieldOffset(4)]
        public WORD Flags;
        [FieldOffset(6)]
        public WORD Width;
        [FieldOffset(8)]
        public WORD Height;
        [FieldOffset(10)]
        public WORD Lines;
        [FieldOffset(12)]
        public FONTID FontID;
    }
}
