/*
 * Collects date values in three separate lists: single DateTime values, DateTimePair ranges and
 * raw strings that could not be parsed. AddDate sorts an object into the parsed or unparsed list
 * by its runtime type, while pairs arrive only through AddDatePair. ToStringList flattens all
 * three into strings. The smallest and largest lookups read the single dates alone, so callers
 * should check HasSmallestDate before using them.
 */
using System.Collections.Generic;
using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Represents a range of dates in <see cref="DateTime"/> format.
    /// </summary>
    public class DateTimePair
    {
        readonly DateTime _lower;
        readonly DateTime _upper;

        public DateTimePair(DateTime lower, DateTime upper)
        {
            _lower=lower;
            _upper = upper;
        }

        public DateTime Lower
        {
            get { return _lower; }
        }

        public DateTime Upper
        {
            get { return _upper ; }
        }

        public List<string> ToStringList()
        {
            // Always yields two entries, lower first, each formatted with the current culture's
            // default DateTime format.
            return new List<string>(2) {Lower.ToString(), Upper.ToString()};
        }
    }


    /// <summary>
    /// Represents a multi date object
    /// </summary>
    public class NotesTimeDateRange
    {

        private readonly List<DateTime> _dates;
        private readonly List<DateTimePair> _datePairs;
        private readonly List<string> _unparsedDates;

        public NotesTimeDateRange()
        {
            _dates = new List<DateTime>(0);
            _datePairs = new List<DateTimePair>(0);
            _unparsedDates = new List<string>(0);
        }

        /// <summary>
        /// Null is silently ignored, a boxed DateTime goes to the parsed list and a string goes to
        /// the unparsed list; any other type, a DateTimePair included, throws ArgumentException.
        /// </summary>
        public void AddDate(object date)
        {
            if (date == null)
                return;
            if (date is DateTime)
            {
                AddParsedDate((DateTime)date);
                return;
            }
            if (date is string)
            {
                AddUnparsedDate(date as string);
                return;
            }
            throw new ArgumentException("date data type");

        }

        public void AddParsedDate(DateTime date)
        {
            _dates.Add(date);
        }

        public void AddUnparsedDate(string date)
        {
            _unparsedDates.Add(date);
        }

        public void AddDatePair(DateTimePair datePair)
        {
            _datePairs.Add(datePair);
        }

        /// <summary>
        /// Gets all the dates as stings
        /// </summary>
        public List<string> ToStringList()
        {
            // Output order is fixed: unparsed strings, then each pair as lower and upper, then
            // single dates; one string, one pair and one date give four entries.
            var lst = new List<string>();
            foreach (var s in _unparsedDates)
            {
                lst.Add(s);
            }
            
            foreach (var dp in _datePairs)
            {
                lst.AddRange(dp.ToStringList());
            }
            foreach(var dt in _dates)
            {
                lst.Add(dt.ToString());
            }
            return lst;
        }

        public DateTime GetLargestDate()
        {
            // Seeding with the first element means an empty list throws
            // ArgumentOutOfRangeException rather than returning a default.
            DateTime maxDate = _dates[0];
            foreach (DateTime currentDate in _dates)
            {
                if (currentDate > maxDate) maxDate = currentDate;
            }
            return maxDate;
        }
        public DateTime GetSmallestDate()
        {
            DateTime minDate = _dates[0];
            foreach (DateTime currentDate in _dates)
            {
                if (currentDate < minDate) minDate = currentDate;
            }

            return minDate;
        }

        public bool HasSmallestDate
        {
            get
            {
                return _dates!=null && _dates.Count>0;
            }
        }


    }
}
