/*
 * Places two DBID values, File at byte offset 0 and Note at byte offset 8.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Explicit)]
    public struct UNID
    {
        [FieldOffset(0)]
        public DBID File;
        [FieldOffset(8)]
        public DBID Note;
    }
}
