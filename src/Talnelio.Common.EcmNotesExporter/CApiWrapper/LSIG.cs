using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Summary description for LSIG.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 6, CharSet = CharSet.Ansi)]
    internal struct LSIG
    {
        [FieldOffset(0)]
        public ushort Signature;

        /// <summary>
        /// Offset 2 packs Length right after Signature with no padding; Size = 6 keeps the struct
        /// at 2 + 4 bytes, matching GetSize.
        /// </summary>
        [FieldOffset(2)]
        public uint Length;

        /// <summary>
        /// Gets the size of the LSIG structure.
        /// </summary>
        /// <returns></returns>
        public static int GetSize()
        {
            return 6;
        }
    }
}
