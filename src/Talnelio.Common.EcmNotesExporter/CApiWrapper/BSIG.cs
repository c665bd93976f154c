using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Summary description for BSIG.
    /// </summary>
    internal struct BSIG
    {
        // Signature is used to tell us which struct we're looking at
        public Byte Signature;
        // Length is length of the struct (8 bit)
        public Byte Length;

        /// <summary>
        /// Gets the size of the structure. 
        /// </summary>
        /// <returns></returns>
        public static int GetSize()
        {
            // Two single-byte fields, Signature then Length, with no padding between bytes, so the
            // size is 2.
            return 2; //sizeof(BSIG)
        }
    }
}
