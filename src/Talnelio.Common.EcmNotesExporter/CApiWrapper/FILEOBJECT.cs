using System;
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Summary description for FILEOBJECT.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FILEOBJECT
    {
        /* This is the headers */
        [FieldOffset(0)]
        public OBJECT_DESCRIPTOR Header;

        /*Fields specific to files*/

        /* This ISN'T PASCAL NULL TERMINATED, it's any number of chars long*/
        [FieldOffset(6)]
        public UInt16 FileNameLength;

        /// <summary>
        /// Offsets assume Header ends by byte 6; the five UInt16 fields fill bytes 6-15 with no
        /// gap.
        /// </summary>
        [FieldOffset(8)]
        public UInt16 HostType;

        [FieldOffset(10)]
        public UInt16 CompressionType;

        [FieldOffset(12)]
        public UInt16 FileAttributes;

        [FieldOffset(14)]
        public UInt16 Flags;

        [FieldOffset(16)]
        public UInt32 FileSize;

        [FieldOffset(20)]
        public TIMEDATE FileCreated;

        [FieldOffset(28)]
        public TIMEDATE FileModified;

        /// <summary>
        /// Gets the size of the structure. 
        /// </summary>
        /// <returns></returns>
        public static int GetSize()
        {
            // 10 covers the five UInt16 fields and 4 covers FileSize; with a 6-byte header and
            // 8-byte TIMEDATE this is 6+10+4+16 = 36, the end of FileModified.
            return (OBJECT_DESCRIPTOR.GetSize() + 10 + 4 + (TIMEDATE.GetSize() * 2));
        }
    }
}
