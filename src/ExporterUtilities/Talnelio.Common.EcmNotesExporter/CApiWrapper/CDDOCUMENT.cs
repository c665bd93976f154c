using System;
using System.Runtime.InteropServices;

using HANDLE = System.IntPtr;
using WORD = System.UInt16;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Size 24: BSIG takes bytes 0 and 1, PaperColorValue bytes 14 to 19, Spare ends at 23.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)] 
    struct CDDOCUMENT
    {
        [FieldOffset(0)]
        public BSIG Header;

        [FieldOffset(2)]
        public WORD PaperColor; /* as of R3, no longer need this -- the PaperColorValue member will be set,
                                and if PaperColor == SCM_COLOR_EXTENDED, then PaperColorValue is valid */

        [FieldOffset(4)]
        public WORD FormFlags; /* as of R3, no longer need this */

        /* See CD_DOCUMENT_FLAG_ definitions */
        [FieldOffset(6)]
        public WORD NotePrivileges;

        [FieldOffset(8)]
        public WORD FormFlags2;

        /* length in bytes of inherited field name data */
        [FieldOffset(10)]
        public WORD InherFieldNameLength;

        /// <summary>
        /// Sits between the flag words and the six-byte color value at 14.
        /// </summary>
        [FieldOffset(12)]
        public WORD PaperColorExt;

        [FieldOffset(14)]
        public COLOR_VALUE PaperColorValue;

        [FieldOffset(20)]
        public WORD FormFlags3;

        [FieldOffset(22)]
        public WORD Spare;
    }
}
