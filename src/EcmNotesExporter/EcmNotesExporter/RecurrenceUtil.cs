using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter
{
    public class RecurrenceUtil
    {
        private string _repeatInterval;
        private string _repeatHow;
        private string _repeatFor;        
        private string _repeatUnit;
        private string _repeatForUnit;

        private DateTime _startDate;
        private DateTime _endDate;

        private bool _isRecurrence;
        private string _recurrenceString;

        private DateTime _recurrenceInformationEndDate;

        private readonly Dictionary<string, object> _docInformation = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, object> _rootInformation = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        private string _repeatAdjustmentInformation = String.Empty;
        private string _recurrenceInformation = String.Empty;

        private readonly XmlDocument _xmlDoc = new XmlDocument();

        public RecurrenceUtil(Talnelio.Common.EcmNotesExporter.CApiWrapper.NotesDocument recurranceDocument, Talnelio.Common.EcmNotesExporter.CApiWrapper.NotesDatabase database, IEnumerable<Talnelio.Common.EcmNotesExporter.CApiWrapper.NotesDocument> allDocuments)
        {
            // This replaces the case-insensitive dictionary from the field initializer, so lookups
            // here use whatever comparer the returned dictionary has.
            _docInformation = recurranceDocument.GetFieldsValue(true);
            object apptId = recurranceDocument.GetFieldValue("ApptUNID");
            
            IntPtr notesDb = IntPtr.Zero;
            NOTEID noteId = new NOTEID();
            
            // Without ApptUNID nothing is filled in: IsRecurrance is false, Recurrance is null and
            // both dates are DateTime.MinValue.
            if (null != apptId)
            {
                string apptIdStr = apptId.ToString();
                
                UNID repeatUNID = new UNID();
                // ApptUNID must be at least 32 hex characters: four 8-character groups fill
                // File.Innards1, File.Innards0, Note.Innards1 and Note.Innards0 in that order.
                // This parsing runs before the try, so a short or non-hex id throws out of the
                // constructor instead of being logged.
                repeatUNID.File.Innards1 = Convert.ToUInt32(apptIdStr.Substring(0, 8), 16);
                repeatUNID.File.Innards0 = Convert.ToUInt32(apptIdStr.Substring(8, 8), 16);
                repeatUNID.Note.Innards1 = Convert.ToUInt32(apptIdStr.Substring(16, 8), 16);
                repeatUNID.Note.Innards0 = Convert.ToUInt32(apptIdStr.Substring(24, 8), 16);
                
                try
                {
                    notesDb = database.OpenNotesDb();
                    ORIGINATORID oid = new ORIGINATORID();
                    TIMEDATE deleteDate = new TIMEDATE();
                    ushort NotePrivileges = 0;
                    ushort dberr = 0;
                    // This converts the UNID into a note id in this database. A nonzero status
                    // becomes a NotesException, which is logged by the catch below.
                    dberr = NotesApi.NSFDbGetNoteInfoByUNID(notesDb, ref repeatUNID, out noteId, ref oid, ref deleteDate, ref NotePrivileges);
                    if (dberr != 0)
                    {
                        throw new NotesException(NotesUtils.GetAPIError(dberr));
                    }
                    NotesDocument rootDoc = null;
                    
                    // The root must be among allDocuments. It is matched by note id, not by UNID.
                    foreach (NotesDocument doc in allDocuments)
                    {
                        if (doc.NoteId.NoteID == noteId.NoteID)
                        {
                            rootDoc = doc;
                            break;
                        }
                    }
                    if (rootDoc == null)
                        throw new NotesException("Root document missing");

                    _rootInformation = rootDoc.GetFieldsValue(true);
                    CreateRecurrenceStr();
                }
                catch (Exception ex)
                {
                    Log.WriteLine(LogLevel.ERROR, this, ex.Message, new object[0]);
                    // Any failure during lookup or building leaves the object non-recurring. Dates
                    // or summary text set before the failure remain.
                    _isRecurrence = false;
                }
                finally
                {
                    // Close only when the open succeeded, so a failed open is not followed by a
                    // close.
                    if (notesDb != IntPtr.Zero)
                    {
                        database.CloseNotesDb();
                    }
                }
            }
        }

        private void CreateRecurrenceStr()
        {
            // Repeats comes from this instance document, while the pattern fields come from the
            // root document. A missing key throws KeyNotFoundException, which the constructor
            // catches.
            _isRecurrence = _docInformation["Repeats"].ToString() == "1";
            if (!_isRecurrence)
                return;

            _repeatHow = _rootInformation["RepeatHow"].ToString();
            _repeatInterval = _rootInformation["RepeatInterval"].ToString();
            _repeatFor = _rootInformation["RepeatFor"].ToString();
            if (_rootInformation.ContainsKey("RepeatForUnit"))
            {
                _repeatForUnit = _rootInformation["RepeatForUnit"].ToString();
            }

            // A single value is used as is. A range gives its earliest start and, below, its
            // latest end. Any other type leaves the date at DateTime.MinValue.
            if (_docInformation["STARTDATETIME"] is DateTime)
            {
                _startDate = Convert.ToDateTime(_docInformation["STARTDATETIME"]);
            }
            else if (_docInformation["STARTDATETIME"] is NotesTimeDateRange)
            {
                NotesTimeDateRange dateList = (NotesTimeDateRange)_docInformation["STARTDATETIME"];
                _startDate = dateList.GetSmallestDate();
            }

            if (_docInformation["EndDateTime"] is DateTime)
            {
                // _recurrenceInformationEndDate keeps the document's own end for the summary text.
                // _endDate may be overwritten later by the custom and monthly fallbacks.
                _recurrenceInformationEndDate = _endDate = Convert.ToDateTime(_docInformation["EndDateTime"]);
            }
            else if (_docInformation["EndDateTime"] is NotesTimeDateRange)
            {
                NotesTimeDateRange dateList = (NotesTimeDateRange)_docInformation["EndDateTime"];
                _recurrenceInformationEndDate = _endDate = dateList.GetLargestDate();
            }

            XmlElement recuranceXml = _xmlDoc.CreateElement("recurrence");
            XmlElement ruleXml = _xmlDoc.CreateElement("rule");
            recuranceXml.AppendChild(ruleXml);

            //first day of week = monday always
            XmlElement firstDayofWeekXml = _xmlDoc.CreateElement("firstDayOfWeek");
            ruleXml.AppendChild(firstDayofWeekXml);
            // The first day of the week is always written as Monday, whatever the source settings.
            firstDayofWeekXml.InnerText = "mo";

            XmlElement repeatXml = _xmlDoc.CreateElement("repeat");
            ruleXml.AppendChild(repeatXml);

            XmlElement repeatSubXml = null;

            // RepeatHow decides between an instance count ("F") and an end window ("U"). Any other
            // value writes neither.
            string repeatType = _repeatHow;

            _repeatUnit = _rootInformation["RepeatUnit"].ToString();
            switch (_repeatUnit)
            {
                case "D":
                    // When RepeatForUnit is a larger unit than the step (daily for N months, say),
                    // RepeatFor cannot be written as an instance count of the step. The rule then
                    // ends at windowEnd with the end date instead of repeatInstances.
                    if (_repeatForUnit == "M" || _repeatForUnit == "Y" || _repeatForUnit == "W")
                    {
                        repeatType = "U";
                    }
                    repeatSubXml = CreateDailyRecurrenceItem();
                    break;
                case "W":
                    if (_repeatForUnit == "M" || _repeatForUnit == "Y")
                    {
                        repeatType = "U";
                    }
                    repeatSubXml = CreateWeeklyRecurrenceItem();
                    break;
                case "MD":
                    if (_repeatForUnit == "Y")
                    {
                        repeatType = "U";
                    }
                    repeatSubXml = CreateMonthlyByDateRecurrenceItem();
                    break;
                case "MP":
                    if (_repeatForUnit == "Y")
                    {
                        repeatType = "U";
                    }
                    repeatSubXml = CreateMonthlyByDayRecurrenceItem();
                    break;
                case "YD":
                case "Y":
                    repeatSubXml = CreateYearlyRecurrenceItem();
                    break;
                case "C":
                    _isRecurrence = false;
                    // Custom patterns produce no rule XML, so Recurrance stays null and
                    // IsRecurrance is false. The summary is built before _endDate changes, but it
                    // reads only _recurrenceInformationEndDate.
                    CreateRecurrenceInformation();
                    string endDateString = _docInformation["EndDate"].ToString();
                    // The end is rebuilt from the text before the first space of EndDate plus the
                    // text after the first space of EndTime, joined by a comma and parsed with the
                    // current culture. If EndDate has no space, Substring(0, -1) throws. If
                    // EndTime has none, the whole value is used.
                    endDateString = endDateString.Substring(0, endDateString.IndexOf(' '));
                    string endTimeString = _docInformation["EndTime"].ToString();
                    endTimeString = endTimeString.Substring(endTimeString.IndexOf(' ') + 1);
                    
                    _endDate = Convert.ToDateTime(endDateString + "," + endTimeString);

                    return;
            }

            repeatXml.AppendChild(repeatSubXml);

            if (repeatType == "F")
            {
                XmlElement repeatInstancesXml = _xmlDoc.CreateElement("repeatInstances");
                ruleXml.AppendChild(repeatInstancesXml);
                repeatInstancesXml.InnerText = _repeatFor;
            }
            else if (repeatType == "U")
            {
                XmlElement repeatWindowEndXml = _xmlDoc.CreateElement("windowEnd");
                ruleXml.AppendChild(repeatWindowEndXml);
                // The "s" format gives yyyy-MM-ddTHH:mm:ss with no time zone.
                repeatWindowEndXml.InnerText = _endDate.ToString("s");
            }

            // This must run after the sub-item builders, because they fill
            // _repeatAdjustmentInformation, which the summary prints.
            CreateRecurrenceInformation();

            // A monthly builder may already have set _isRecurrence to false. The string is stored
            // here regardless.
            _recurrenceString = recuranceXml.OuterXml;
        }

        private XmlElement CreateDailyRecurrenceItem()
        {
            XmlElement dailyElement = _xmlDoc.CreateElement("daily");
            XmlAttribute storageAttribute = _xmlDoc.CreateAttribute("dayFrequency");
            storageAttribute.Value = _repeatInterval;
            dailyElement.Attributes.Append(storageAttribute);

            return dailyElement;
        }

        private XmlElement CreateWeeklyRecurrenceItem()
        {
            // For weekly patterns, RepeatAdjust holds weekday numbers 0 to 6, with 0 for Sunday.
            List<string> days = GetListFromObject(_rootInformation["RepeatAdjust"]);
            XmlElement weeklyElement = _xmlDoc.CreateElement("weekly");
            foreach (XmlAttribute attribute in GetDaysAtts(days))
            {
                weeklyElement.Attributes.Append(attribute);
            }
            XmlAttribute storageAttribute = _xmlDoc.CreateAttribute("weekFrequency");
            storageAttribute.Value = _repeatInterval;
            weeklyElement.Attributes.Append(storageAttribute);
            CreateRepeatAdjustInformationForDays(days, String.Empty);
            return weeklyElement;
        }

        private XmlElement CreateMonthlyByDateRecurrenceItem()
        {
            string repeatFromEnd = string.Empty;
            if (_rootInformation.ContainsKey("RepeatFromEnd"))
            {
                repeatFromEnd = _rootInformation["RepeatFromEnd"].ToString();
            }

            List<string> days = GetListFromObject(_rootInformation["RepeatAdjust"]);
            
                // For monthly-by-date patterns these are days of the month. Values 5 and 20 give "
                // Day 5, Day 20," before trimming.
                foreach (string day in days)
                {
                    _repeatAdjustmentInformation += " Day " + day + ",";
                }

            XmlElement monthlyElement = _xmlDoc.CreateElement("monthly");
            // Only a single day of the month, counted from the start, fits the monthly element.
            // Several days, an empty list or RepeatFromEnd of 1 clear _isRecurrence and take the
            // end from EndDate/EndTime, yet the element is still returned and serialized.
            if (repeatFromEnd != "1" && days.Count == 1)
            {
                XmlAttribute storageAttribute = _xmlDoc.CreateAttribute("day");
                storageAttribute.Value = days[0];
                monthlyElement.Attributes.Append(storageAttribute);
            }
            else
            {
                _isRecurrence = false;
                string endDateString = _docInformation["EndDate"].ToString();
                endDateString = endDateString.Substring(0, endDateString.IndexOf(' '));
                string endTimeString = _docInformation["EndTime"].ToString();
                endTimeString = endTimeString.Substring(endTimeString.IndexOf(' ') + 1);
                _endDate = Convert.ToDateTime(endDateString + "," + endTimeString);
            }
            XmlAttribute storageAttribute2 = _xmlDoc.CreateAttribute("monthFrequency");
            storageAttribute2.Value = _repeatInterval;
            monthlyElement.Attributes.Append(storageAttribute2);
            return monthlyElement;
        }

        private XmlElement CreateMonthlyByDayRecurrenceItem()
        {
            string repeatFromEnd = string.Empty;
            if (_rootInformation.ContainsKey("RepeatFromEnd"))
            {
                repeatFromEnd = _rootInformation["RepeatFromEnd"].ToString();
            }

            List<string> days = GetListFromObject(_rootInformation["RepeatAdjust"]);

            XmlElement monthlyElement = _xmlDoc.CreateElement("monthlyByDay");
            // Each MP entry is "week.weekday", e.g. "2.3" for the second Wednesday. An empty list
            // or an entry without a dot throws here or below, and the constructor catches it.
            string[] firstDayInfo = days[0].Split(new[] { '.' });
            List<string> tempDays = new List<string>();
            List<string> weeksOfMonth = new List<string>();
            int count = 0;
            foreach (string day in days)
            {
                string[] dayValue = day.Split(new[] { '.' });
                if (!weeksOfMonth.Contains(dayValue[0]))
                {
                    weeksOfMonth.Add(dayValue[0]);
                }
                // Only weekdays sharing the first entry's week become attributes. With "2.1" and
                // "2.3" the result is Monday and Wednesday of the second week.
                if (dayValue[0] == firstDayInfo[0])
                {
                    tempDays.Add(dayValue[1]);
                    count++;
                }
            }

            foreach (string currentWeek in weeksOfMonth)
            {
                string week = currentWeek;
                
                List<string> tempList = days.FindAll(delegate(string str)
                {
                    if (str.StartsWith(week))
                    {
                        return true;
                    }
                    return false;
                });
                CreateRepeatAdjustInformationForDays(tempList, currentWeek);
            }

            foreach (XmlAttribute attribute in GetDaysAtts(tempDays))
            {
                monthlyElement.Attributes.Append(attribute);
            }
            
            // All entries must fall in one week of the month. For example, "1.1" and "3.1" give
            // two weeks and fall back to a non-recurring item ending at EndDate/EndTime.
            if (repeatFromEnd != "1" && weeksOfMonth.Count == 1)
            {
                XmlAttribute storageAttribute = _xmlDoc.CreateAttribute("weekdayOfMonth");
                // Unknown week numbers map to "first", and 5 maps to "last".
                storageAttribute.Value = GetWeekStringFromInt(firstDayInfo[0]);
                monthlyElement.Attributes.Append(storageAttribute);
            }
            else
            {
                _isRecurrence = false;
                string endDateString = _docInformation["EndDate"].ToString();
                endDateString = endDateString.Substring(0, endDateString.IndexOf(' '));
                string endTimeString = _docInformation["EndTime"].ToString();
                endTimeString = endTimeString.Substring(endTimeString.IndexOf(' ') + 1);
                _endDate = Convert.ToDateTime(endDateString + "," + endTimeString);
            }
            XmlAttribute storageAttribute2 = _xmlDoc.CreateAttribute("monthFrequency");
            storageAttribute2.Value = _repeatInterval;
            monthlyElement.Attributes.Append(storageAttribute2);
            return monthlyElement;
        }

        private XmlElement CreateYearlyRecurrenceItem()
        {
            XmlElement yearlyElement = _xmlDoc.CreateElement("yearly");
            XmlAttribute attribute = _xmlDoc.CreateAttribute("yearFrequency");
            attribute.Value = _repeatInterval;
            yearlyElement.Attributes.Append(attribute);
            
            XmlAttribute attributeMonth = _xmlDoc.CreateAttribute("month");
            // Yearly recurrence takes month and day only from the start date, and RepeatAdjust is
            // ignored.
            attributeMonth.Value = _startDate.Month.ToString();
            yearlyElement.Attributes.Append(attributeMonth);
            XmlAttribute attributeDay = _xmlDoc.CreateAttribute("day");
            attributeDay.Value = _startDate.Day.ToString();
            yearlyElement.Attributes.Append(attributeDay);
            return yearlyElement;
        }

        

        /// <summary>
        /// Attributes follow input order, and values outside "0" to "6" are dropped. Each present
        /// day gets the value "TRUE".
        /// </summary>
        private XmlAttribute[] GetDaysAtts(IEnumerable<string> days)
        {
            ArrayList atts = new ArrayList();
            foreach(string day in days)
            {
                switch (day)
                {
                    case "0": // Sunday
                        XmlAttribute attribute0 = _xmlDoc.CreateAttribute("su");
                        attribute0.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute0);
                        break;
                    case "1": // Monday
                        XmlAttribute attribute1 = _xmlDoc.CreateAttribute("mo");
                        attribute1.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute1);
                        break;
                    case "2": // Tuesday
                        XmlAttribute attribute2 = _xmlDoc.CreateAttribute("tu");
                        attribute2.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute2);
                        break;
                    case "3": // Wednesday
                        XmlAttribute attribute3 = _xmlDoc.CreateAttribute("we");
                        attribute3.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute3);
                        break;
                    case "4": // Thursday
                        XmlAttribute attribute4 = _xmlDoc.CreateAttribute("th");
                        attribute4.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute4);
                        break;
                    case "5": // Friday
                        XmlAttribute attribute5 = _xmlDoc.CreateAttribute("fr");
                        attribute5.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute5);
                        break;
                    case "6": // Saturday
                        XmlAttribute attribute6 = _xmlDoc.CreateAttribute("sa");
                        attribute6.Value = bool.TrueString.ToUpper();
                        atts.Add(attribute6);
                        break; 
                }
            }
            return (XmlAttribute[])atts.ToArray(typeof(XmlAttribute));
        }

        private static string GetWeekStringFromInt(string week)
        {
            switch (week)
            {                
                case "1":
                    return "first";                    
                case "2":
                    return "second";                    
                case "3":
                    return "third";                    
                case "4":
                    return "fourth";
                case "5":
                    return "last";
                default:
                    return "first";                    
            }
        }

        private static List<string> GetListFromObject(object value)
        {
            List<string> days = new List<string>();
            // A single value arrives as a string and several as List<string>. Any other type,
            // including null, gives an empty list.
            if (value is string)
            {
                // Single day of the week
                days = new List<string>(new[] {value.ToString()});
            }
            else if (value is List<string>)
            {
                // Multiple days of the weeks
                days = (List<string>) value;
            }

            return days;
        }

        /// <summary>
        /// This appends to the existing text, so it is meant to run once per instance.
        /// </summary>
        private void CreateRecurrenceInformation()
        {
            string repeatEvery = string.Empty;
            _recurrenceInformation += "Recurrence type: ";
            switch (_repeatUnit)
            {
                case "D":                    
                    _recurrenceInformation += "Daily";
                    repeatEvery = " Day(s)";
                    break;
                case "W":                    
                    _recurrenceInformation += "Weekly";
                    repeatEvery = " Week(s)";
                    break;
                case "MD":                    
                    _recurrenceInformation += "Monthly by Date";
                    repeatEvery = " Month(s)";
                    break;
                case "MP":
                    _recurrenceInformation += "Monthly by Day";
                    repeatEvery = " Month(s)";
                    break;
                case "YD":
                case "Y":                    
                    _recurrenceInformation += "Yearly";
                    repeatEvery = " Year(s)";
                    break;
                case "C":
                    _recurrenceInformation += "Custom";
                    break;
            }
            _recurrenceInformation += "\r\nStart date: " + _startDate.ToString();
            _recurrenceInformation += "\r\nEnd date: " + _recurrenceInformationEndDate.ToString();
            // The trim removes the trailing ", " left by the day builders.
            _recurrenceInformation += "\r\nRepeat adjustment: " + _repeatAdjustmentInformation.Trim(new[] { ',', ' ' });
            _recurrenceInformation += "\r\nRepeat interval: " + _repeatInterval + repeatEvery;
            // The wording follows RepeatHow, not the "U" override applied for coarser
            // RepeatForUnit values.
            _recurrenceInformation += _repeatHow == "F"
                                          ? "\r\nRepeats for: " + _repeatFor + " " + GetStringOfRepeatUnit()
                                          : "\r\nRepeat until: " + _recurrenceInformationEndDate.ToString();

            _recurrenceInformation += "\r\nCount from the end of the month: ";
            object repeatFromEnd;
            if (_rootInformation.TryGetValue("RepeatFromEnd", out repeatFromEnd))
            {
                _recurrenceInformation += repeatFromEnd.ToString() == "1" ? "True" : "False";
            }
            else
            {
                _recurrenceInformation += "False";
            }

            _recurrenceInformation += "\r\nIf a meeting date occurs on a weekend: ";
            object repeatWeekends;
            if (_rootInformation.TryGetValue("RepeatWeekends", out repeatWeekends))
            {
                // Unknown weekend codes append nothing after the label.
                switch (repeatWeekends.ToString())
                {
                    case "D":
                        _recurrenceInformation += "Don’t Move";
                        break;
                    case "F":
                        _recurrenceInformation += "Move to Friday";
                        break;
                    case "M":
                        _recurrenceInformation += "Move to Monday";
                        break;
                    case "N":
                        _recurrenceInformation += "Move to Nearest Weekday";
                        break;
                    case "X":
                        _recurrenceInformation += "Delete";
                        break;
                }
            }
            else
            {
                _recurrenceInformation += " Nil";
            }

            if (_repeatUnit == "C")
            {
                _recurrenceInformation += "\r\nRepeat dates: ";
                object datesInfo = _docInformation["STARTDATETIME"];
                if (datesInfo is DateTime)
                {
                    _recurrenceInformation += Convert.ToDateTime(datesInfo).ToShortDateString();
                }
                else if (datesInfo is NotesTimeDateRange)
                {
                    foreach (string datePair in ((NotesTimeDateRange) datesInfo).ToStringList())
                    {
                        _recurrenceInformation += Convert.ToDateTime(datePair).ToShortDateString() + ", ";
                    }
                    // This trims the whole summary, which strips the last ", " of the date list.
                    _recurrenceInformation = _recurrenceInformation.Trim(new[] {',', ' '});
                }
            }
        }

        private string GetStringOfRepeatUnit()
        {
            switch (_repeatForUnit)
            {
                case "D":
                    return "Day(s)";
                case "W":
                    return "Week(s)";
                case "M":
                    return "Month(s)";
                case "Y":
                    return "Year(s)";
                default:
                    // If RepeatForUnit is absent, the count is shown as Time(s).
                    return "Time(s)";
            }
        }

        private void CreateRepeatAdjustInformationForDays(IEnumerable<string> days, string weekOfMonth)
        {
            // Week numbers 1 to 5 become words, with 5 meaning Last. Empty means a weekly pattern
            // with no week prefix.
            if (!string.IsNullOrEmpty(weekOfMonth))
            {
                switch (weekOfMonth)
                {
                    case "1":
                        weekOfMonth = "First";
                        break;
                    case "2":
                        weekOfMonth = "Second";
                        break;
                    case "3":
                        weekOfMonth = "Third";
                        break;
                    case "4":
                        weekOfMonth = "Fourth";
                        break;
                    case "5":
                        weekOfMonth = "Last";
                        break;
                }
            }

            foreach (string day in days)
            {
                switch (day)
                {
                    case "0": // Sunday
                        _repeatAdjustmentInformation += weekOfMonth + " sunday, ";
                        break;
                    case "1": // Monday
                        _repeatAdjustmentInformation += weekOfMonth + " monday, ";
                        break;
                    case "2": // Tuesday    
                        _repeatAdjustmentInformation += weekOfMonth + " tuesday, ";
                        break;
                    case "3": // Wednesday
                        _repeatAdjustmentInformation += weekOfMonth + " wednesday, ";
                        break;
                    case "4": // Thursday
                        _repeatAdjustmentInformation += weekOfMonth + " thursday,  ";
                        break;
                    case "5": // Friday
                        _repeatAdjustmentInformation += weekOfMonth + " friday, ";
                        break;
                    case "6": // Saturday
                        _repeatAdjustmentInformation += weekOfMonth + " saturday, ";
                        break;
                }
            }
        }

        public DateTime StartDate
        {
            get { return _startDate; }
        }

        /// <summary>
        /// This can differ from the end shown in RecurrenceInformation when a custom or monthly
        /// fallback rebuilt it.
        /// </summary>
        public DateTime EndDate
        {
            get { return _endDate; }
        }

        public bool IsRecurrance
        {
            get { return _isRecurrence; }
        }

        public string Recurrance
        {
            get { return _recurrenceString; }
        }

        public string RecurrenceInformation
        {
            get { return _recurrenceInformation; }
        }
    }
}
