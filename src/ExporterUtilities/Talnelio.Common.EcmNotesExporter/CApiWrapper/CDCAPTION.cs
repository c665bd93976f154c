/*
 * Caption record in default sequential layout: WSIG header, length, a position byte, FONTID, font
 * COLOR_VALUE and one reserved byte in a fixed buffer.
 */
using System;

using HANDLE = System.IntPtr;
using BYTE = System.Byte;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    unsafe struct CDCAPTION
    {
        public WSIG     Header;
        public WORD     wLength;
        public BYTE     Position;
        public FONTID FontID;
        public COLOR_VALUE FontColor;
        public fixed byte Reserved[1];
    }
}
