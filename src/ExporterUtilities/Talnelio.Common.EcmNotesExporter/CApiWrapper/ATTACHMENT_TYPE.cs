/*
 * Host codes held in bits 8 to 11 of a 16-bit value; HOST_LOCAL has the same value, 0x0f00, as
 * HOST_MASK.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    enum ATTACHMENT_TYPE
    {
        /// <summary>
        /// Masking with 0x0f00 keeps only the host code, e.g. 0x0312 &amp; 0x0f00 gives 0x0300,
        /// HOST_UNKNOWN.
        /// </summary>
        HOST_MASK = 0x0f00,
        HOST_MSDOS = 0,       HOST_OLE = 0x0100,   HOST_MAC = 0x0200,
        HOST_UNKNOWN = 0x0300, HOST_HPFS = 0x0400, HOST_OLELIB = 0x0500,
        HOST_BYTEARRAY_EXT = 0x0600, HOST_BYTEARRAY_PAGE = 0x700,
        HOST_CDSTORAGE = 0x0800, HOST_STREAM = 0x0900, HOST_LINK = 0x0a00,
        HOST_LOCAL = 0x0f00
    }
}
