/*
 * Fixed 38-byte bitmap header layout: a 6-byte LSIG, destination and crop sizes, flags, reserved
 * words, then image dimensions, sample sizes and counts.
 */
using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Size = 38 matches the last WORD, at offset 36, ending at byte 38, so the marshaled length is
    /// exactly the sum of the fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 38)] 
    struct CDBITMAPHEADER
    {
        // signature == CD_LIG_BITMAP
        [FieldOffset(0)]
        public LSIG Header;
        /// <summary>
        /// Dest and Crop are private, so code outside the struct cannot read them; each RECTSIZE
        /// takes 4 bytes, 6 to 9 and 10 to 13.
        /// </summary>
        [FieldOffset(6)]
        private RECTSIZE Dest;
        [FieldOffset(10)]
        private RECTSIZE Crop;
        [FieldOffset(14)]
        public WORD Flags; 

        [FieldOffset(16)]
        public WORD wReserved;
        [FieldOffset(18)]
        public DWORD lReserved;

        // describes the image
        [FieldOffset(22)]
        public WORD Width;
        [FieldOffset(24)]
        public WORD Height;
        [FieldOffset(26)]
        public WORD BitsPerPixel;
        [FieldOffset(28)]
        public WORD SamplesPerPixel;
        [FieldOffset(30)]
        public WORD BitsPerSample;
        [FieldOffset(32)]
        public WORD SegmentCount;
        [FieldOffset(34)]
        public WORD ColorCount;
        [FieldOffset(36)]
        public WORD PatternCount;
    }
}
