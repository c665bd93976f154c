/*
 * Button bit flags, combinable through [Flags]; the two mask members each cover a group of the
 * single-bit flags rather than one option.
 */
using System;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    [Flags]
    enum BUTTON_FLAGS
    {
        BUTTON_UNUSED            /*0x0000*/
                              = 0,
        BUTTON_RUNFLAG_SCRIPT    /*0x0001*/
                              = 0x0001,
        BUTTON_RUNFLAG_NOWRAP    /*0x0002*/
                              = 0x0002,
        /// <summary>
        /// 0x7F02 covers NOWRAP, RTL, FIXED, MINIMUM, CONTENT, both edge flags and PROPORTIONAL,
        /// and leaves out SCRIPT (0x0001) and FOCUS_ON (0x8000).
        /// </summary>
        BUTTON_ODS_MASK          /*0x7F02*/
                              = 0x7F02,
        BUTTON_RUNFLAG_RTL       /*0x0100*/
                              = 0x0100,
        BUTTON_RUNFLAG_FIXED     /*0x0200*/
                              = 0x0200,
        BUTTON_RUNFLAG_MINIMUM   /*0x0400*/
                              = 0x0400,
        BUTTON_RUNFLAG_CONTENT   /*0x0800*/
                              = 0x0800,
        BUTTON_RUNFLAG_PROPORTIONAL /*0x4000*/
                              = 0x4000,
        BUTTON_FOCUS_ON          /*0x8000*/
                              = 0x8000,
        /// <summary>
        /// 0x4E00 is FIXED | MINIMUM | CONTENT | PROPORTIONAL, so masking keeps only those bits,
        /// e.g. 0x0A02 &amp; 0x4E00 gives 0x0A00.
        /// </summary>
        BUTTON_RUNFLAG_WIDTH_MASK /*0x4E00*/
                              = 0x4E00,
        BUTTON_EDGE_ROUNDED      /*0x1000*/
                              = 0x1000,
        BUTTON_EDGE_SQUARE       /*0x2000*/
                              = 0x2000,
    }
}
