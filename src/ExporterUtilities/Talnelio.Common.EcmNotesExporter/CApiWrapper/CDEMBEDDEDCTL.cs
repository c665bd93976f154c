/*
 * Explicit-layout embedded-control record: a WSIG header, a 32-bit style, 16-bit flags, size,
 * version and type words, optional character, line and percentage limits, and spare space.
 */
using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [StructLayout(LayoutKind.Explicit)]
    unsafe struct CDEMBEDDEDCTL
    {
        // Required Fields
        [FieldOffset(0)]
        public WSIG Header;  // Signature !! CD_SIG_EMBEDDEDCTL
        [FieldOffset(4)]
        public DWORD CtlStyle;
        [FieldOffset(8)]
        public WORD Flags;

        // Required by most controls
        [FieldOffset(10)]
        public WORD Width;
        [FieldOffset(12)]
        public WORD Height;
        [FieldOffset(14)]
        public WORD Version;      // such as SCM_VERSION_DOMINO_45
        [FieldOffset(16)]
        public WORD CtlType;

        // Fields only used by some controls
        [FieldOffset(18)]
        public WORD MaxChars;
        [FieldOffset(20)]
        public WORD MaxLines;
        [FieldOffset(22)]
        public WORD Percentage;

        /// <summary>
        /// Three uints starting at offset 24 occupy bytes 24 to 35, so the struct ends at byte 36.
        /// </summary>
        [FieldOffset(24)]
        public fixed uint Spare[3];
    }
}
