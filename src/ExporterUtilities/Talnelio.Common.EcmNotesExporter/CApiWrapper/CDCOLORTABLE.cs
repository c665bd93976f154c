/*
 * Holds only a 6-byte LSIG header at offset 0; Size = 6 fixes the marshaled length to that header.
 */
using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit, Size = 6)] 
    struct CDCOLORTABLE
    {
        [FieldOffset(0)]
        public LSIG Header;  // signature == CD_LIG_COLORTABLE
    }
}
