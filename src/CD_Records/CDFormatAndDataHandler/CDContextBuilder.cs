using System;
using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
    /// <summary>
    /// Information about the control characters that draws a line
    /// </summary>
    public class EmbeddedCtlInfo
    {
        /// <summary>
        /// Initializes a new instance of the EmbeddedCtlInfo class.
        /// </summary>
        public EmbeddedCtlInfo()
        {
            Reset();
        }

        /// <summary>
        /// Reset this instance
        /// </summary>
        private void Reset()
        {
            Width = 0;
            Height = 0;
            EcFlags = 0;
            Percentage = 0;
            EcStyle = 0;
        }

        /// <summary>
        /// Gets or sets the Width of the EmbeddedCtl
        /// </summary>
        public ushort Width { get; set; }

        /// <summary>
        /// Gets or sets the height of the EmbeddedCtl
        /// </summary>
        public ushort Height { get; set; }

        /// <summary>
        /// Gets or sets the Flags for the EmbeddedCtl
        /// </summary>
        public EC_FLAGS EcFlags { get; set; }

        /// <summary>
        /// Gets or sets the percentage for the EmbeddedCtl
        /// </summary>
        public ushort Percentage { get; set; }

        /// <summary>
        /// Gets or sets the Style for the EmbeddedCtl
        /// </summary>
        public EC_STYLE EcStyle { get; set; }
    }

    /// <summary>
    /// Date and time formatter helper class.
    /// </summary>
    public static class CDDateTimeHandler
    {
        #region Public Methods

        /// <summary>
        /// Get Formatted date time information.
        /// </summary>
        /// <param name="tfmt">TFMT</param>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="dateTimeString">DateTime string</param>
        /// <param name="meridianInfo">out: meridian Info</param>
        /// <returns>A formatted date time string</returns>
        public static string GetFormattedDate(TFMT tfmt, FormatParameter fParam, string dateTimeString, out string meridianInfo)
        {
            DateTime rawDateTime;

            try
            {
                // Parsing uses the current culture, the same one the ToString in GetExactDateTime
                // writes with. An unparseable string gives empty text and empty meridian info
                // instead of throwing.
                rawDateTime = Convert.ToDateTime(dateTimeString);
            }

            catch
            {
                meridianInfo = "";
                return "";
            }

            // Parts and separators go into a .NET custom format string unescaped. So "/" and ":"
            // print the current culture's date and time separators, and any letter in a separator
            // is read as a format specifier. The meridian is not part of the format; the caller
            // receives it through meridianInfo.
            return rawDateTime.ToString(GetFormatString(tfmt, fParam, rawDateTime, out meridianInfo));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Get format string
        /// </summary>
        /// <param name="tfmt">TFMT</param>
        /// <param name="fParams">FormatParameter</param>
        /// <param name="rawDateTime">Raw DateTime</param>
        /// <param name="meridianInfo">out: meridian Info</param>
        /// <returns>The format string.</returns>
        private static string GetFormatString(TFMT tfmt, FormatParameter fParams, DateTime rawDateTime, out string meridianInfo)
        {
            meridianInfo = "";
            string retVal;

            // Only the value modulo 4 selects the layout. AddZoneInformation and GetCDContextTime
            // apply the same % 4 test and treat 0 as date only. Any other result falls back to the
            // date alone.
            switch ((TSFMT)(tfmt.Structure % 4))
            {
                case TSFMT.TSFMT_DATE:
                    retVal = GetDateFormatString((TDFMT)tfmt.Date, fParams, rawDateTime);
                    break;
                case TSFMT.TSFMT_TIME:
                    retVal = GetTimeFormatString((TTFMT)tfmt.Time, fParams, rawDateTime, out meridianInfo);
                    break;
                case TSFMT.TSFMT_DATETIME:
                    retVal = GetDateFormatString((TDFMT)tfmt.Date, fParams, rawDateTime) + " " + GetTimeFormatString((TTFMT)tfmt.Time, fParams, rawDateTime, out meridianInfo);
                    break;
                case TSFMT.TSFMT_CDATETIME:
                    // This layout always uses the full date form and ignores tfmt.Date.
                    retVal = GetDateFormatString(TDFMT.TDFMT_FULL, fParams, rawDateTime) + " " + GetTimeFormatString((TTFMT)tfmt.Time, fParams, rawDateTime, out meridianInfo);
                    break;
                default:
                    retVal = GetDateFormatString((TDFMT)tfmt.Date, fParams, rawDateTime);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Get Time Format String.
        /// </summary>
        /// <param name="timeFormat">TTFMT</param>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="rawDateTime">Raw DateTime</param>
        /// <param name="meridianInfo">out: meridian Info</param>
        /// <returns>The format string</returns>
        private static string GetTimeFormatString(TTFMT timeFormat, FormatParameter fParam, DateTime rawDateTime, out string meridianInfo)
        {
            meridianInfo = "";
            string retVal;
            // A null FormatParameter or an empty DTTSep falls back to ":".
            string timeSep = fParam == null ? ":" : string.IsNullOrEmpty(fParam.DTTSep) ? ":" : fParam.DTTSep;

            switch (timeFormat)
            {
                case TTFMT.TTFMT_FULL:
                    retVal = "hh" + timeSep + "mm" + timeSep + "ss";
                    break;
                case TTFMT.TTFMT_HOUR:
                    retVal = "hh";
                    break;
                case TTFMT.TTFMT_PARTIAL:
                    retVal = "hh" + timeSep + "mm";
                    break;
                default:
                    retVal = "hh" + timeSep + "mm" + timeSep + "ss";
                    break;
            }

            // Bit 0x40 of DTFlags forces a 24-hour clock. Otherwise the current culture decides.
            // If its default text for the value ends in AM or PM, the 12-hour "hh" is kept and the
            // designator is returned separately for the caller to append. A culture without those
            // designators gets "HH", so a 12-hour value is never shown without a marker.
            if (fParam != null && (fParam.DTFlags & 0x40) == 0x40)
            {
                retVal = retVal.Replace("hh", "HH");
            }
            else
            {
                string outValString = rawDateTime.ToString();
                if (outValString.ToUpper().EndsWith("AM"))
                {
                    meridianInfo = " AM";
                }
                else if (outValString.ToUpper().EndsWith("PM"))
                {
                    meridianInfo = " PM";
                }
                else
                {
                    meridianInfo = "";
                    retVal = retVal.Replace("hh", "HH");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get Date Format String
        /// </summary>
        /// <param name="dateFormat">TDFMT</param>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="rawDateTime">Raw DateTime</param>
        /// <returns>The format string</returns>
        private static string GetDateFormatString(TDFMT dateFormat, FormatParameter fParam, DateTime rawDateTime)
        {
            string retVal;
            string dayFormat;
            string monthFormat;
            string yearFormat;

            if (fParam != null)
            {
                yearFormat = GetYearFormat((DTYEARFMT)fParam.DTYearFmt);
                monthFormat = GetMonthFormat((DTMONTHFMT)fParam.DTMonthFmt);
                dayFormat = GetDayFormat((DTDAYFMT)fParam.DTDayFmt);
            }
            else
            {
                yearFormat = "yyyy";
                monthFormat = "MM";
                dayFormat = "dd";
            }

            // With a FormatParameter, its style and DTDShow decide the layout. Without one, the
            // result is always "MM/dd/yyyy".
            if (fParam != null)
            {
                retVal = GetDateFormat(fParam, dayFormat, monthFormat, yearFormat);
            }
            else
                retVal = monthFormat + (string.IsNullOrEmpty(monthFormat) ? string.Empty : "/") + dayFormat + (string.IsNullOrEmpty(yearFormat) ? string.Empty : "/") + yearFormat;

            return retVal;
        }

        /// <summary>
        /// Get year format.
        /// </summary>
        /// <param name="yearFmt">DTYEARFMT</param>
        /// <returns>A year format string</returns>
        public static string GetYearFormat(DTYEARFMT yearFmt)
        {
            switch (yearFmt)
            {
                case DTYEARFMT.DT_YFMT_YY:
                    return "yy";
                case DTYEARFMT.DT_YFMT_YYYY:
                    return "yyyy";
                default:
                    // Unknown year settings fall back to four digits, just as months fall back to
                    // "MM" and days to "dd".
                    return "yyyy";
            }
        }

        /// <summary>
        /// Get Month format.
        /// </summary>
        /// <param name="monthFmt">DTMONTHFMT</param>
        /// <returns>A month format string</returns>
        public static string GetMonthFormat(DTMONTHFMT monthFmt)
        {
            switch (monthFmt)
            {
                case DTMONTHFMT.DT_MFMT_M:
                    return "M";
                case DTMONTHFMT.DT_MFMT_MM:
                    return "MM";
                case DTMONTHFMT.DT_MFMT_MMM:
                    return "MMM";
                case DTMONTHFMT.DT_MFMT_MMMM:
                    return "MMMM";
                default:
                    return "MM";
            }
        }

        /// <summary>
        /// Get Day format.
        /// </summary>
        /// <param name="dayFmt">DTDAYFMT</param>
        /// <returns>A day format string.</returns>
        public static string GetDayFormat(DTDAYFMT dayFmt)
        {
            switch (dayFmt)
            {
                case DTDAYFMT.DT_DFMT_D:
                    return "d";
                case DTDAYFMT.DT_DFMT_DD:
                    return "dd";
                default:
                    return "dd";
            }
        }

        /// <summary>
        /// Get date format.
        /// </summary>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="day">Day</param>
        /// <param name="month">Month</param>
        /// <param name="year">Year</param>
        /// <returns>Date format string</returns>
        public static string GetDateFormat(FormatParameter fParam, string day, string month, string year)
        {
            // The branches below compare the extracted style code, not the flags as stored. An
            // unmatched code yields month, day and year joined by the two separators, whatever
            // DTDShow says.
            DTFLAGS style = GetStyle((DTFLAGS)fParam.DTFlags);
            string retValue;
            string midSep = string.IsNullOrEmpty(fParam.DTDSep2) ? "/" : fParam.DTDSep2;
            string lastSep = string.IsNullOrEmpty(fParam.DTDSep3) ? "/" : fParam.DTDSep3;
            if (style == DTFLAGS.DT_STYLE_DMY)
            {
                retValue = GetDMYFormat(fParam, day, month, year);
            }
            else if (style == DTFLAGS.DT_ALPHAMONTH)
            {
                retValue = GetMDYFormat(fParam, month, day, year);
            }
            else if (style == DTFLAGS.DT_4DIGITYEAR)
            {
                retValue = GetYMDFormat(fParam, year, month, day);
            }
            else
            {
                retValue = month + midSep + day + lastSep + year;
            }

            return retValue;
        }

        /// <summary>
        /// Get DMY Format
        /// </summary>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="day">Day</param>
        /// <param name="month">Month</param>
        /// <param name="year">Year</param>
        /// <returns>Formatted date string</returns>
        public static string GetDMYFormat(FormatParameter fParam, string day, string month, string year)
        {
            string dateSep1 = string.IsNullOrEmpty(fParam.DTDSep2) ? "/" : fParam.DTDSep2;
            string dateSep2 = string.IsNullOrEmpty(fParam.DTDSep3) ? "/" : fParam.DTDSep3;
            string retValue = string.Empty;

            // Each case arranges the parts day first, and a DTDShow value with no case leaves the
            // date part empty. "ddd" is the abbreviated weekday name. Example: separators "-" and
            // "-" with parts "dd", "MM" and "yyyy" under DT_DSHOW_ALL give "ddd dd-MM-yyyy".
            switch ((DTDSHOW)fParam.DTDShow)
            {
                case DTDSHOW.DT_DSHOW_ALL:
                    retValue = "ddd " + day + dateSep1 + month + dateSep2 + year;
                    break;
                case DTDSHOW.DT_DSHOW_D:
                    retValue = day;
                    break;
                case DTDSHOW.DT_DSHOW_M:
                    retValue = month;
                    break;
                case DTDSHOW.DT_DSHOW_MD:
                    retValue = day + dateSep1 + month;
                    break;
                case DTDSHOW.DT_DSHOW_MDY:
                    retValue = day + dateSep1 + month + dateSep2 + year;
                    break;
                case DTDSHOW.DT_DSHOW_W:
                    retValue = "ddd";
                    break;
                case DTDSHOW.DT_DSHOW_WMD:
                    retValue = "ddd " + day + dateSep1 + month;
                    break;
                case DTDSHOW.DT_DSHOW_Y:
                    retValue = year;
                    break;
                case DTDSHOW.DT_DSHOW_YM:
                    retValue = month + dateSep2 + year;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Get MDY Format
        /// </summary>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="day">Day</param>
        /// <param name="month">Month</param>
        /// <param name="year">Year</param>
        /// <returns>Formatted date string</returns>
        public static string GetMDYFormat(FormatParameter fParam, string month, string day, string year)
        {
            string dateSep1 = string.IsNullOrEmpty(fParam.DTDSep2) ? "/" : fParam.DTDSep2;
            string dateSep2 = string.IsNullOrEmpty(fParam.DTDSep3) ? "/" : fParam.DTDSep3;
            string retValue = string.Empty;

            // These are the same cases as GetDMYFormat with month before day. A DTDShow value with
            // no case gives an empty date part.
            switch ((DTDSHOW)fParam.DTDShow)
            {
                case DTDSHOW.DT_DSHOW_ALL:
                    retValue = "ddd " + month + dateSep1 + day + dateSep2 + year;
                    break;
                case DTDSHOW.DT_DSHOW_D:
                    retValue = day;
                    break;
                case DTDSHOW.DT_DSHOW_M:
                    retValue = month;
                    break;
                case DTDSHOW.DT_DSHOW_MD:
                    retValue = month + dateSep1 + day;
                    break;
                case DTDSHOW.DT_DSHOW_MDY:
                    retValue = month + dateSep1 + day + dateSep2 + year;
                    break;
                case DTDSHOW.DT_DSHOW_W:
                    retValue = "ddd";
                    break;
                case DTDSHOW.DT_DSHOW_WMD:
                    retValue = "ddd " + month + dateSep1 + day;
                    break;
                case DTDSHOW.DT_DSHOW_Y:
                    retValue = year;
                    break;
                case DTDSHOW.DT_DSHOW_YM:
                    retValue = month + dateSep2 + year;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Get YMD Format
        /// </summary>
        /// <param name="fParam">FormatParameter</param>
        /// <param name="day">Day</param>
        /// <param name="month">Month</param>
        /// <param name="year">Year</param>
        /// <returns>Formatted date string</returns>
        public static string GetYMDFormat(FormatParameter fParam, string year, string month, string day)
        {
            string dateSep1 = string.IsNullOrEmpty(fParam.DTDSep2) ? "/" : fParam.DTDSep2;
            string dateSep2 = string.IsNullOrEmpty(fParam.DTDSep3) ? "/" : fParam.DTDSep3;
            string retValue = string.Empty;

            // Year comes first in the full and YM forms, but the MD and WMD forms keep month
            // before day. A DTDShow value with no case gives an empty date part.
            switch ((DTDSHOW)fParam.DTDShow)
            {
                case DTDSHOW.DT_DSHOW_ALL:
                    retValue = "ddd " + year + dateSep1 + month + dateSep2 + day;
                    break;
                case DTDSHOW.DT_DSHOW_D:
                    retValue = day;
                    break;
                case DTDSHOW.DT_DSHOW_M:
                    retValue = month;
                    break;
                case DTDSHOW.DT_DSHOW_MD:
                    retValue = month + dateSep1 + day;
                    break;
                case DTDSHOW.DT_DSHOW_MDY:
                    retValue = year + dateSep1 + month + dateSep2 + day;
                    break;
                case DTDSHOW.DT_DSHOW_W:
                    retValue = "ddd";
                    break;
                case DTDSHOW.DT_DSHOW_WMD:
                    retValue = "ddd " + month + dateSep1 + day;
                    break;
                case DTDSHOW.DT_DSHOW_Y:
                    retValue = year;
                    break;
                case DTDSHOW.DT_DSHOW_YM:
                    retValue = year + dateSep2 + month;
                    break;
            }

            return retValue;
        }


        /// <summary>
        /// Add zone information to time
        /// </summary>
        /// <param name="tfmt">TFMT</param>
        /// <param name="formattedDateTime">Formatted DateTime</param>
        /// <param name="tzf">TimeZoneFormatter</param>
        /// <returns>Formatted time.</returns>
        public static string AddZoneInformation(TFMT tfmt, string formattedDateTime, TimeZoneFormatter tzf)
        {
            // tzf must not be null. A null or empty Zone, as left by failed conversions, returns
            // the text unchanged.
            if (string.IsNullOrEmpty(tzf.Zone))
            {
                return formattedDateTime;
            }
            if (tfmt.Structure % 4 == 0)
            {
                //not contain TIME.Only contain Date;
                return formattedDateTime;
            }

            switch ((TZFMT)tfmt.Zone)
            {
                case TZFMT.TZFMT_ALWAYS:
                    return formattedDateTime + " " + tzf.Zone;
                case TZFMT.TZFMT_SOMETIMES:
                    // The separating space is added even when the zone is left out for a local
                    // value.
                    return formattedDateTime + " " + (tzf.IsInLocalTimeZone ? string.Empty : tzf.Zone);
                case TZFMT.TZFMT_NEVER:
                    return formattedDateTime;
                default:
                    return formattedDateTime;
            }
        }

        /// <summary>
        /// Gets the exact date time.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="timeDate">The time date.</param>
        /// <returns>The time zone formatter.</returns>
        internal static TimeZoneFormatter GetExactDateTime(string value, TIMEDATE timeDate)
        {
            TimeZoneFormatter tzf = new TimeZoneFormatter() { DateTime = value };
            int currentTimeZone = 0;
            int dst = 0;
            NotesApi.OSCurrentTimeZone(ref currentTimeZone, ref dst);
            int currentZoneHrs, currentZoneMins;
            // The current zone integer goes through the same decoding as the value's zone so that
            // the two can be compared.
            GetTimeShift(currentTimeZone.ToString(), out currentZoneHrs, out currentZoneMins);

            TIME tmGM = new TIME();
            tmGM.GM = timeDate;
            // A true result is treated as failure. tzf then keeps the raw value and a null Zone,
            // which AddZoneInformation handles like an empty one.
            if (NotesApi.TimeGMToLocal(ref tmGM)) return tzf;

            int valueZoneHrs, valueZoneMins;
            GetTimeShift(tmGM.Zone.ToString(), out valueZoneHrs, out valueZoneMins);

            // Hours and minutes of both offsets must match for the value to count as local. This
            // decides whether TZFMT_SOMETIMES shows the zone.
            tzf.IsInLocalTimeZone = currentZoneHrs == valueZoneHrs && currentZoneMins == valueZoneMins;
            tzf.Zone = GetZoneText(tmGM.Zone, tmGM.Dst);

            //We need only the time value from the conversion, but not the date, 
            //because a wrong time zone in the db may result a wrong date.
            DateTime timeNotGM;
            // Unparseable text is returned unchanged, with the zone already set.
            if (!DateTime.TryParse(value, out timeNotGM)) return tzf;
            // When any converted part is negative, the parsed value is kept and the zone text is
            // dropped.
            if (tmGM.Hour >= 0 && tmGM.Minute >= 0 && tmGM.Second >= 0)
            {
                // Rebuilding drops fractional seconds and leaves the DateTimeKind unspecified.
                timeNotGM = new DateTime(timeNotGM.Year, timeNotGM.Month, timeNotGM.Day, tmGM.Hour, tmGM.Minute, tmGM.Second);
            }
            else
            {
                tzf.Zone = string.Empty;
            }

            // The value is written in the current culture's default format, which GetFormattedDate
            // later parses back.
            tzf.DateTime = timeNotGM.ToString();
            return tzf;
        }

        /// <summary>
        /// Gets the time shift.
        /// </summary>
        /// <param name="zone">The zone.</param>
        /// <param name="hrs">The hrs.</param>
        /// <param name="mins">The mins.</param>
        private static void GetTimeShift(string zone, out int hrs, out int mins)
        {
            bool isGtGmt = zone.Contains("-");
            mins = 0;
            if (zone.Length >= 4)
            {
                // The integer is read as minutes*100 + hours, with the sign taken from any "-". So
                // "-3005" gives hrs -5 and mins -30, and "4512" gives hrs 12 and mins 45. A string
                // shorter than four characters, such as "-5" or "12", is whole hours with zero
                // minutes.
                hrs = Convert.ToInt32((isGtGmt ? "-" : "+") + zone.Substring(zone.Length - 2, 2));
                mins = Convert.ToInt32((isGtGmt ? "-" : "+") + zone.Substring(zone.Length - 4, 2));
            }

            else
            {
                hrs = Convert.ToInt32(zone);
            }
        }

        /// <summary>
        /// Dictionary: TimeZone number to Zone string.
        /// </summary>
        public static readonly IDictionary<int, string> ZONEOFFSETTOZONE =
        new Dictionary<int, string>()
	{
	    { -12, "ZE12" },               
      { -4512, "ZE12C" },
      { -11, "ZE11"},
      { -3011, "ZE10B"},
      { -10, "EAT"},
      { -9, "CAT"},
      { -3009, "ZE9B"},
      { -8, "WAT"},
      { -7, "ZE7"},
      { -6, "ZE6"},
      { -3006, "ZEB6"},
      { -5, "ZE5"},
      { -4505, "ZE5C"},
      { -3005, "ZE5B"},
      { -4, "ZE4"},
      { -3004, "ZE4B"},
      { -3, "ZE3"},
      { -3003, "ZE3B"},
      { -2, "ZE2"},
      { -1, "CET"},
      { 0, "GMT"},
      { 1, "ZW1"},
      { 2, " ZW2"},
      { 3, "ZW3"},
      { 3003, "NST"},
      { 4, "AST"},
      { 5, "EST"},
      { 6, "CST"},
      { 7, "MST"},
      { 8, "PST"},
      { 9, "YST"},
      { 3009, "ZW9B"},
      { 10, "HST"},
      { 11, "BST"},
      { 12, "ZW12"}
	};

        /// <summary>
        /// Gets the text of the time zone.
        /// </summary>
        /// <param name="timeZone">Time zone</param>
        /// <param name="dst">The Dst.</param>
        /// <returns>The text of the time zone.</returns>
        internal static string GetZoneText(int timeZone, int dst)
        {
            string zoneString;
            // Keys use the same minutes*100 + hours encoding as GetTimeShift, so 3003 is 3 h 30
            // min and -4512 is -12 h -45 min. An offset that is not in the table yields an empty
            // zone, and AddZoneInformation then adds nothing.
            if (!ZONEOFFSETTOZONE.TryGetValue(timeZone, out zoneString)) return string.Empty;

            if (dst == 1)
            {
                // When dst is 1, every "S" in the name becomes "D": "EST" gives "EDT" and "NST"
                // gives "NDT". Any other dst value leaves the name as it is.
                zoneString = zoneString.Replace("S", "D");
            }

            return zoneString;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Get current time from buffer
        /// </summary>
        /// <param name="buffer">buffer</param>
        /// <param name="startPos">starting position</param>
        /// <returns>Time or TimeRange</returns>
        internal static object BufferToObjectTimeHandler(byte[] buffer, int startPos)
        {
            // The two-byte data type comes before the payload, so the offset is moved past it.
            // startPos is a local copy, so the caller's offset is not advanced. Any other data
            // type returns null.
            ushort dataType = UnsafeBitConverter.ToUInt16(buffer, startPos);
            startPos += 2;
            switch (dataType)
            {
                case (ushort)NOTESDATATYPE.TYPE_TIME:
                    return UnsafeBitConverter.ToTimeDate(buffer, startPos);
                case (ushort)NOTESDATATYPE.TYPE_TIME_RANGE:
                    return NotesUtils.GetTimeDateRange(buffer, startPos);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Get CD content information.
        /// </summary>
        /// <param name="tfmt">TFMT</param>
        /// <param name="dateTimeString">DateTime string</param>
        /// <param name="value">Value</param>
        /// <returns>TimeZoneFormatter</returns>
        internal static TimeZoneFormatter GetCDContextTime(TFMT tfmt, string dateTimeString, object value)
        {
            TimeZoneFormatter timeZoneFormatter = new TimeZoneFormatter() { DateTime = dateTimeString };
            // A date-only layout or a Zone setting of 0 never shows a zone, whatever the value.
            if (tfmt.Structure % 4 == 0 || tfmt.Zone == 0)
            {
                timeZoneFormatter.DateTime = dateTimeString;
                timeZoneFormatter.Zone = string.Empty;
                return timeZoneFormatter; // not including time.
            }

            // Only the first entry of a list is used. An empty list or any other value type
            // returns the string with a null Zone.
            if (value is List<TIMEDATE>)
            {
                if (((List<TIMEDATE>)value).Count > 0)
                {
                    timeZoneFormatter = CDDateTimeHandler.GetExactDateTime(dateTimeString, ((List<TIMEDATE>)value)[0]);
                }
            }
            else if (value is TIMEDATE)
            {
                timeZoneFormatter = CDDateTimeHandler.GetExactDateTime(dateTimeString, (TIMEDATE)value);
            }

            return timeZoneFormatter;
        }

        /// <summary>
        /// Get style from flags
        /// </summary>
        /// <param name="flags">DTFLAGS</param>
        /// <returns>DTFLAGS</returns>
        private static DTFLAGS GetStyle(DTFLAGS flags)
        {
            // Shifting right by 16 turns the masked bits into a small style code; a masked 0x20000
            // becomes 2.
            return (DTFLAGS)(((int)(flags & DTFLAGS.DT_STYLE_MSK) >> 16));
        }
        #endregion
    }

    /// <summary>
    /// Time Zone Formatter
    /// </summary>
    public class TimeZoneFormatter
    {
        /// <summary>
        /// Gets or sets the Date and Time.
        /// </summary>
        public string DateTime { get; set; }

        /// <summary>
        /// Gets or sets the TimeZone.
        /// </summary>
        public string Zone { get; set; }

        /// <summary>
        /// Gets or sets whether current date time is in local time zone.
        /// </summary>
        public bool IsInLocalTimeZone { get; set; }
    }
}
