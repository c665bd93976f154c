/*
 * Pairs a BSIG header with one COLOR_VALUE, in default sequential layout.
 */
using System;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct CDCOLOR
    {
        public BSIG Header;
        public COLOR_VALUE Color;
    }
}
