/*
 * A 16-bit object type and a 32-bit RRV packed into 6 bytes with no padding; GetSize returns those
 * 6 bytes.
 */
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit, Size = 6)]
    struct OBJECT_DESCRIPTOR
    {
        [FieldOffset(0)]
        public ushort ObjectType;
        [FieldOffset(2)]
        public uint RRV;

        public static int GetSize()
        {
            return 6;
        }
    }
}
