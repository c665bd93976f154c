/*
 * Explicit-layout record: a WSIG header in bytes 0 to 3, a 32-bit Flags value at byte 4 and a
 * FONTID at byte 8.
 */
using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit)]
    struct CDBAR
    {
        [FieldOffset(0)]
        public WSIG Header;

        [FieldOffset(4)]
        public DWORD Flags;
        [FieldOffset(8)]
        public FONTID FontID;
    }
}
