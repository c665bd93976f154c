/*
 * A 16-bit signature and a 16-bit length at explicit offsets 0 and 2; GetSize returns 4.
 */
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit)]
    public struct WSIG
    {
        [FieldOffset(0)]
        public ushort Signature;
        [FieldOffset(2)]
        public ushort Length;

        public static int GetSize()
        {
            return 4;
        }
    }
}
