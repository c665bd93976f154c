using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// ACL_PRIVILEGES contains the bitmask data for the various priviledges; this places
    /// a limit of 80 prviledges on anything this wrapper is based on.
    /// 
    /// If need be, this can be easily changed
    /// 
    /// NOTE: ACL_PRIVILEGES is not pinned after being defined! It may be moved in
    /// memory, so do not keep a reference to it!
    /// </summary>
    internal struct ACL_PRIVILEGES
    {
        #region members
        /// <summary>
        /// Fields stay in this order: default sequential layout makes _bitMask0 the first byte,
        /// holding privileges 0-7, through _bitMask9 for 72-79.
        /// </summary>
        private Byte _bitMask0;
        private Byte _bitMask1;
        private Byte _bitMask2;
        private Byte _bitMask3;
        private Byte _bitMask4;
        private Byte _bitMask5;
        private Byte _bitMask6;
        private Byte _bitMask7;
        private Byte _bitMask8;
        private Byte _bitMask9;
        #endregion

        #region declaration
        /// <summary>
        /// Ten mask bytes times 8 bits gives 80; change it together with the field count and
        /// GetPrivByte.
        /// </summary>
        public static int Length { get { return 80; } }
        #endregion

        #region private funcs
        private byte GetPrivByte(int privByte)
        {
            switch (privByte)
            {
                case 0:
                    return _bitMask0;
                case 1:
                    return _bitMask1;
                case 2:
                    return _bitMask2;
                case 3:
                    return _bitMask3;
                case 4:
                    return _bitMask4;
                case 5:
                    return _bitMask5;
                case 6:
                    return _bitMask6;
                case 7:
                    return _bitMask7;
                case 8:
                    return _bitMask8;
                case 9:
                    return _bitMask9;
                default:
                    {
                        throw new System.ArgumentException("privByte out of range");
                    }
            }
        }

        #endregion

        #region public funcs
        /// <summary>
        /// Privilege 13 reads byte 1, bit 5, mask 0x20; any number from 80 up reaches GetPrivByte's
        /// default case and throws ArgumentException.
        /// </summary>
        public bool ACLIsPrivSet(int num)
        {
            int whichByte = num / 8;

            int whichBit = num % 8;

            Byte bm = (Byte)(0x01 << whichBit);

            return ((GetPrivByte(whichByte) & bm) > 0);
        }
        #endregion
    }
}
