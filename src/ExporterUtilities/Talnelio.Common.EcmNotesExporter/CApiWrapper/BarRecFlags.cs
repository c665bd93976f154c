using System;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [Flags]
    enum BarRecFlags : long
    {
        BARREC_DISABLED_FOR_NON_EDITORS /*0x00000001*/ = 0x00000001, /* grey if user doesn't have Edit access to doc at runtime */
        BARREC_EXPANDED                 /*0x00000002*/ = 0x00000002, /* currently expanded */
        BARREC_PREVIEW                  /*0x00000004*/ = 0x00000004, /* Preview edit mode field */
        BARREC_BORDER_INVISIBLE         /*0x00001000*/ = 0x00001000, /* If set, leave border blank */
        BARREC_ISFORMULA                /*0x00002000*/ = 0x00002000, /* Value is overloaded with a formula that we need to keep around; if this flag is not set, then the length of the CDBAR item is only 12 bytes long (WSIG Header, DWORD Flags and FONTID FontId, as opposed to that plus 1 byte length plus length of value for text */
        BARREC_HIDE_EXPANDED            /*0x00004000*/ = 0x00004000, /* currently expanded */
        BARREC_INTENDED                 /*0x01000000*/ = 0x01000000, /* only applies to first row */
        BARREC_HAS_COLOR                /*0x04000000*/ = 0x04000000, /* not currently used */
        BARREC_BORDER_MASK              /*0x70000000*/ = 0x70000000, /* mask for predefined border types */
        /// <summary>
        /// Border types 0 to 0x0A reuse the low flag values, so NONE equals
        /// DISABLED_FOR_NON_EDITORS and SINGLE equals EXPANDED; ToString and HasFlag cannot tell
        /// them apart.
        /// </summary>
        BARREC_BORDER_SHADOW            /*0x00000000*/ = 0x00000000, /* shadow */
        BARREC_BORDER_NONE              /*0x00000001*/ = 0x00000001, /* none */
        BARREC_BORDER_SINGLE            /*0x00000002*/ = 0x00000002, /* single line */
        BARREC_BORDER_DOUBLE            /*0x00000003*/ = 0x00000003, /* double line */
        BARREC_BORDER_TRIPLE            /*0x00000004*/ = 0x00000004, /* triple line */
        BARREC_BORDER_TWOLINE           /*0x00000005*/ = 0x00000005, /* two lines - none & 3D for Win95 */
        BARREC_BORDER_WINDOWCAPTION     /*0x00000006*/ = 0x00000006, /* ala Windows CAPTION */
        BARREC_BORDER_OTHER             /*0x00000007*/ = 0x00000007, /* other -- use new CDBORDERINFO field */
        BARREC_BORDER_GRADIENT          /*0x00000008*/ = 0x00000008, /* gradient -- use new CDBORDERINFO field */
        BARREC_BORDER_TAB               /*0x00000009*/ = 0x00000009, /* like others, but with tabbed bar on top - Not Used */
        BARREC_BORDER_DIAG              /*0x0000000A*/ = 0x0000000A, /* like others, but with stairs at each corner - Not Used */
        // bit flag; applies to all borders
        BARREC_INDENTED                 /*0x80000000*/ = 0x80000000, /* Value is indented */
        /// <summary>
        /// Masking with 0xF4FF6FF7 clears 0x0B009008, which includes BORDER_INVISIBLE 0x1000 and
        /// INTENDED 0x01000000.
        /// </summary>
        BARREC_ODS_MASK                 /*0xF4FF6FF7*/ = 0xF4FF6FF7,
    }
}
