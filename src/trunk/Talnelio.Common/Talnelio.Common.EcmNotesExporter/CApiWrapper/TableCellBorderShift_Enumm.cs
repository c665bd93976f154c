/*
 * Pairs shift (S) and mask (M) constants for packing four border values into one field, two bits
 * each in the first enum and four bits each in the second.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    enum TABLECELL_BORDER_SHIFT : byte
    {
        CDTC_S_Left = 0,
        CDTC_M_Left = 0x00000003,
        CDTC_S_Right = 2,
        CDTC_M_Right = 0x0000000C,
        CDTC_S_Top = 4,
        /// <summary>
        /// Reading the top border: (v &amp; 0x30) &gt;&gt; 4, so 0x30 gives 3.
        /// </summary>
        CDTC_M_Top = 0x00000030,
        CDTC_S_Bottom = 6,
        CDTC_M_Bottom = 0x000000C0
    }

    enum TABLECELL_BORDER_SHIFT42
    {
        CDTC_S_V42_Left = 0,
        CDTC_M_V42_Left = 0x0000000F,
        CDTC_S_V42_Right = 4,
        CDTC_M_V42_Right = 0x000000F0,
        CDTC_S_V42_Top = 8,
        CDTC_M_V42_Top = 0x00000F00,
        CDTC_S_V42_Bottom = 12,
        CDTC_M_V42_Bottom = 0x0000F000
    }
}
