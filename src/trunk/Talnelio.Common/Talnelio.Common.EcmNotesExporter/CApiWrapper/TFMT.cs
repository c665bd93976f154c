/*
 * Holds four one-byte format selectors at fixed offsets 0 to 3, so the struct is exactly four
 * bytes with no padding.
 */
using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Explicit)]
    public struct TFMT
    {
        [FieldOffset(0)]
        public Byte Date;
        [FieldOffset(1)]
        public Byte Time;
        [FieldOffset(2)]
        public Byte Zone;
        [FieldOffset(3)]
        public Byte Structure;
    }
}
