/*
 * Explicit-layout pair: a pool pointer at byte offset 0 and a BLOCK at byte offset 4.
 */
using System;
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit)]
    struct BLOCKID
    {
        [FieldOffset(0)]
        public IntPtr pool;
        [FieldOffset(4)]
        public BLOCK block;
    }
}
