using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Each value is a single bit, so both palette flags can be set together and must be tested
    /// separately.
    /// </summary>
    [Flags]
    enum BitmapFlags
    {
        CDBITMAP_FLAG_REQUIRES_PALETTE = 0x01,  // Bitmap references colors not
                                                // in system palette, so
                                                // specified palette must come
                                                // with the bitmap.
        CDBITMAP_FLAG_COMPUTE_PALETTE = 0x02,   // Bitmap requires a palette to
                                                // do correct dithering, so
                                                // calculate an appropiate one
    }
}
