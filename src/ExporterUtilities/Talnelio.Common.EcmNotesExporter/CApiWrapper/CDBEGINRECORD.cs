using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Version starts at 2, so the header must fit in two bytes; Signature sits at 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct CDBEGINRECORD
    {
        /* Signature and Header and Version must match this struct */
        [FieldOffset(0)]
        public BSIG Header;
        [FieldOffset(2)]
        public WORD Version; // signature version, so future changes will be ok
        [FieldOffset(4)]
        public WORD Signature; // signature analogous to BCD_SIGNATURE_RECORD
    }
}
