using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
    /// <summary>
    /// This class handles the date time format for information path filler
    /// </summary>
    internal class CDInfoPathDateTimeHandler
    {
        #region Public Methods

        /// <summary>
        /// This method returns the Date time format string corresponing to the format structure supplied
        /// </summary>
        /// <param name="tfmt">the dat time format structure</param>
        /// <param name="fParam">format parameters</param>
        /// <returns>Date time format string</returns>
        public static string GetDateTimeFormatIP(TFMT tfmt, FormatParameter fParam)
        {
            var dtFormat = string.Empty;

            // Only Structure mod 4 picks the case, so a value of 5 is handled as 1 and 6 as 2.
            switch ((byte)tfmt.Structure % 4)
            {
                case (byte)TSFMT.TSFMT_DATE:
                    dtFormat = GetDateFormatStringIP((TDFMT)tfmt.Date, fParam);
                    break;
                case (byte)TSFMT.TSFMT_TIME:
                    dtFormat = GetTimeFormatStringIP((TTFMT)tfmt.Time, fParam);
                    break;
                case (byte)TSFMT.TSFMT_DATETIME:
                    // The date and time parts are joined with "#", giving a date part, then "#",
                    // then a time part.
                    dtFormat = GetDateFormatStringIP((TDFMT)tfmt.Date, fParam) + "#" + GetTimeFormatStringIP((TTFMT)tfmt.Time, fParam);
                    break;
                case (byte)TSFMT.TSFMT_CDATETIME:
                    dtFormat = GetDateFormatStringIP((TDFMT)tfmt.Date, fParam) + "#" + GetTimeFormatStringIP((TTFMT)tfmt.Time, fParam);
                    break;
                default:
                    dtFormat = GetDateFormatStringIP((TDFMT)tfmt.Date, fParam);
                    break;
            }
            return dtFormat;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This method returns the time format string
        /// </summary>
        /// <param name="timeFormat">the time format item</param>
        /// <param name="fParam">the format parameter structure</param>
        /// <returns>Time format string</returns>
        private static string GetTimeFormatStringIP(TTFMT timeFormat, FormatParameter fParam)
        {
            string timeSep = ((fParam == null) ? ":" : (string.IsNullOrEmpty(fParam.DTTSep)) ? ":" : fParam.DTTSep);
            // Single quotes are stripped from the separator, so a quoted "':'" becomes ":".
            timeSep = timeSep.Trim(new char[] { '\'' });
            string dtFormat = "\"time\",\"locale:1033;timeFormat:";
            switch (timeFormat)
            {
                case TTFMT.TTFMT_FULL:
                    dtFormat = dtFormat + "HH" + timeSep + "mm" + timeSep + "ss";
                    break;
                case TTFMT.TTFMT_HOUR:
                    dtFormat += "HH";
                    break;
                case TTFMT.TTFMT_PARTIAL:
                    dtFormat = dtFormat + "HH" + timeSep + "mm";
                    break;
                default:
                    dtFormat = dtFormat + "HH" + timeSep + "mm" + timeSep + "ss";
                    break;
            }

            // With bit 0x40 set in DTFlags the 24-hour "HH" is kept. When it is clear, or fParam
            // is null, the 12-hour form is used instead.
            if (fParam != null && (fParam.DTFlags & 0x00000040u) == 0x00000040u)
            {
                dtFormat += ";";
            }
            else
            {
                // For example "HH:mm" becomes "hh:mm tt;", which adds the AM/PM marker.
                dtFormat = dtFormat.Replace("HH", "hh") + " tt;";
            }
            // A full result looks like "time","locale:1033;timeFormat:hh:mm tt;" with the closing
            // quote added here.
            return dtFormat + "\"";
        }

        /// <summary>
        /// This method will return the formated date one
        /// </summary>
        /// <param name="dateFormat">the date format item</param>
        /// <param name="fParam">the format parameter structure</param>
        /// <returns>formated date string</returns>
        private static string GetDateFormatStringIP(TDFMT dateFormat, FormatParameter fParam)
        {
            var dtFormat = string.Empty;
            var yearFmt = string.Empty;
            var monthFmt = string.Empty;
            var dayFmt = string.Empty;

            if (fParam != null)
            {

                yearFmt = CDDateTimeHandler.GetYearFormat((DTYEARFMT)fParam.DTYearFmt);
                monthFmt = CDDateTimeHandler.GetMonthFormat((DTMONTHFMT)fParam.DTMonthFmt);
                dayFmt = CDDateTimeHandler.GetDayFormat((DTDAYFMT)fParam.DTDayFmt);
            }
            else
            {
                yearFmt = "yyyy";
                monthFmt = "MM";
                dayFmt = "dd";
            }

            if (fParam != null)
            {
                dtFormat = CDDateTimeHandler.GetDateFormat(fParam, dayFmt, monthFmt, yearFmt);
            }
            else
            {
                dtFormat = monthFmt + (string.IsNullOrEmpty(monthFmt) ? string.Empty : "/") + dayFmt +
                           (string.IsNullOrEmpty(yearFmt) ? string.Empty : "/") + yearFmt;
            }
            // For example "date","locale:1033;dateFormat:MM/dd/yyyy;".
            return "\"date\",\"locale:1033;dateFormat:" + dtFormat + ";\"";
        }
        #endregion
    }
}
