/*
 * Wraps an 8-byte time value and converts it to text through the Notes API; GetSize returns those
 * 8 bytes.
 */
using System;
using System.Text;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct TIMEDATE
    {
        public UInt64 Innards0;

        /// <summary>
        /// Returns null on API failure or empty text, a DateTime when the text parses under the
        /// current culture, and otherwise the raw text, so callers must check the runtime type.
        /// </summary>
        public object ToDateTime()
        {
            StringBuilder timeString = new StringBuilder(1000);
            ushort len;
            // ref this hands the struct itself to the API, which writes the text and its length
            // len.
            ushort res = NotesApi.ConvertTIMEDATEToText(IntPtr.Zero, IntPtr.Zero, ref this, timeString, (ushort)(timeString.Capacity), out len);
            if (res != NotesApi.NOERROR)
                return null;

            string strDateTime = timeString.ToString();
            // Cuts the text to len characters when the buffer holds more.
            if (strDateTime.Length > len)
                strDateTime = strDateTime.Substring(0, (int)len);

            if (string.IsNullOrEmpty(strDateTime))
                return null;

            DateTime result;
            if (!DateTime.TryParse(strDateTime, out result))
                return strDateTime;

            return result;
        }

        /// <summary>
        /// Unlike ToDateTime, throws NotesException on failure and returns the text without
        /// parsing, so the result may be empty.
        /// </summary>
        public string ToDateTimeExactString()
        {
            StringBuilder timeString = new StringBuilder(1000);
            ushort len;

            ushort status = NotesApi.ConvertTIMEDATEToText(IntPtr.Zero, IntPtr.Zero, ref this, timeString, (ushort)(timeString.Capacity), out len);
            if (status != NotesApi.NOERROR)
                throw new NotesException(NotesUtils.GetAPIError(status));

            string strDateTime = timeString.ToString();
            if (strDateTime.Length > len)
                strDateTime = strDateTime.Substring(0, (int)len);

            return strDateTime;
        }

        public static int GetSize()
        {
            return 8;
        }
    }
}
