/*
 * Turns free-form date text into a DateTime by splitting it on separators, reading up to three
 * number or month-name parts, and testing day, month and year orders with _checkDate, which stores
 * each order that fits in _date. The string constructor runs parseDate, which calls getMonthByName
 * for word parts. getMonthByName tries remembered, invariant and current cultures before a
 * month-name table covering all cultures that is built on first use. Static fields keep the last
 * unambiguous format and the culture that resolved a month name, so each parse changes the order
 * later parses try, until resetOptimizations clears the formats. extractDate and getAllDates scan
 * longer text by joining windows of tokens and building a WrapperDate for each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talremex.DataExtraction.Wrapper
{
    /// <summary>
    /// An instance holds the outcome of one parse; its fields change only in the string
    /// constructor, the format setter and setYear.
    /// </summary>
    public class WrapperDate
    {
        /// <summary>
        /// Extracted Datetime
        /// </summary>
        private DateTime _date;

        /// <summary>
        /// Used by the format setter to reparse and by getDateSeparator to pick a separator; the
        /// parameterless constructor leaves it empty, so the format setter then does not reparse.
        /// </summary>
        private String originalString = "";

        /// <summary>
        /// Set only by the string constructor from parseDate's result; the reparse done by the
        /// format setter does not update it.
        /// </summary>
        private bool _isDate;

        /// <summary>
        /// True when exactly one order fitted; only then is _format stored as the static default
        /// for later parses.
        /// </summary>
        private bool _formatDefined;

        /// <summary>
        /// Name of the order that produced _date, such as "ddmmyy" or "yyyymm", which
        /// getFormatedDate expands; a value set from outside is lowercased.
        /// </summary>
        private String _format = "";

        /// <summary>
        /// Set by _checkDate when the year was missing and the current year was used instead.
        /// </summary>
        private bool _yearUndefined = false;

        /// <summary>
        /// Set by _checkDate when the day was missing and 1 was used, which only the two-part
        /// layouts cause.
        /// </summary>
        private bool _dayUndefined = false;

        private static char[] date_abrevators = new char[] { '.' };

        /// <summary>
        /// Tokens are split on any of these, including character 160 and line breaks;
        /// getDateSeparator relies on this order and returns the first one present.
        /// </summary>
        private static String[] date_separators = { "/", "-", ".", ",", " ", ((char)160).ToString(), "'", "\r", "\n", "\t" };

        private static string[] date_today = { "today", "היום", "hoy" };

        private static string[] date_yesterday = { "yesterday", "אתמול", "ayer" };

        /// <summary>
        /// Trimmed from both ends before splitting, so "|02/05/2012|" parses like the bare date.
        /// </summary>
        private static char[] date_trim_chars = new char[] { ' ', '"', '\'', '\r', '\n', '|' };

        /// <summary>
        /// Used only when a part containing ':' is not a month name, to split the first token.
        /// </summary>
        private static char[] time_separators_from_date = new char[] { ' ', 'T' };

        /// <summary>
        /// Order found unambiguously in the last three-part parse; later parses with an empty
        /// _format try it first.
        /// </summary>
        private static String lastDefinedFormat3 = "";

        /// <summary>
        /// Same as lastDefinedFormat3, for two-part parses.
        /// </summary>
        private static String lastDefinedFormat2 = "";

        /// <summary>
        /// Culture tried first by getMonthByName; set by the constructor after a successful parse
        /// and not cleared by resetOptimizations.
        /// </summary>
        private static CultureInfo lastDefinedCulture = null;

        /// <summary>
        /// Set by getMonthByName when a month name points to a single culture or to a preferred
        /// language; it becomes lastDefinedCulture only if the whole string then parses.
        /// </summary>
        private static CultureInfo lastCandidateCulture = null;

        /// <summary>
        /// Lowercased month name mapped to month number, then to the cultures using that name;
        /// built once and shared by all instances.
        /// </summary>
        private static Dictionary<String, Dictionary<int, List<CultureInfo>>> monthsDictionary = null;

        public WrapperDate()
        {
            
        }
        
        /// <summary>
        /// A candidate culture found while reading a month name is promoted only when the whole
        /// string is a date, so later month names are tried in that culture first.
        /// </summary>
        public WrapperDate(String str)
        {
            originalString = str;
            _isDate = parseDate(str);
			if(_isDate && lastCandidateCulture != null)
			{
				lastDefinedCulture = lastCandidateCulture;
			}
		}

        public string getOriginalString()
        {
            return originalString;
        }

        public bool isDate
        {
            get
            {
                return _isDate;
            }
        }

        public bool isDayUndefined()
        {
            return _dayUndefined;
        }

        public bool isYearUndefined()
        {
            return _yearUndefined;
        }

        /// <summary>
        /// The setter lets a caller override the flag; a reparse from the format setter does not
        /// recompute it, so a true value here decides whether that reparse's format is stored as
        /// the static default.
        /// </summary>
        public bool formatDefined
        {
            get
            {
                return _formatDefined;
            }

            set
            {
                _formatDefined = value;
            }
        }

        public string format
        {
            get
            {
                return _format;
            }

            set
            {
                _format = value.ToLower();
                if ((originalString != null) && (originalString.Length > 0))
                {
                    // Reparses with useDefinedFormat, so parseDate jumps to the label for this
                    // format and tries only that order; e.g. setting "mmddyy" on "02.05.2012"
                    // checks 5 February 2012 alone. _date and _format change only if it fits, and
                    // the result does not update isDate.
                    parseDate(originalString,true);
                }
            }
        }

        public DateTime date
        {
            get
            {
                return _date;
            }
        }

        /// <summary>
        /// Clears only the remembered formats; lastDefinedCulture and the month table stay.
        /// </summary>
        public static void resetOptimizations()
        {
            WrapperDate.lastDefinedFormat3 = "";
            WrapperDate.lastDefinedFormat2 = "";
        }

        //format:"2012-05-02"
        public String jsonDate
        {
            get
            {
                return WrapperDate.toStringSortableDate(date);
            }
        }

        /// <summary>
        /// Keeps month, day and time; the DateTime constructor throws if the day does not exist in
        /// the new year, e.g. 29 February in a non-leap year. _dayUndefined is left as it was.
        /// </summary>
        public void setYear(int year)
        {
            _date = new DateTime(year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
            _yearUndefined = false;
        }

        //format:"2012-05-02"
        public String toStringSortableDate()
        {
            // InvariantCulture makes the output use the Gregorian calendar whatever the current
            // culture is.
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", date);
        }

        //format:"2012-05-02"
        public static String toStringSortableDate(DateTime Date)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", Date);
        }

        //format:"2012-05-02T11:59:59"
        public static String toStringSortableDateTime(DateTime Date)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ss}", Date);
        }

        //format:"2012-05-02"
        public static DateTime fromStringSortableDate(String time)
        {
            // ParseExact throws FormatException when the text does not match the pattern.
            return DateTime.ParseExact(time, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
        //format:"2012-05-02T11:59:59"
        public static DateTime fromStringSortableDateTime(String time)
        {
            return DateTime.ParseExact(time, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }


        /// <summary>
        /// Fills the table with every culture's short and full name for each month, taken from the
        /// first of that month in a fixed year, since only the names are read. A culture whose
        /// short and full names are equal after trimming is listed twice under that month, which
        /// changes the single-culture count checked in getMonthByName.
        /// </summary>
        private static void CreateMonthsDictionary()
        {
            DateTime dt;
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
            //the capacity of the dictionary is very high, because it saves two names (short and full) for each month of each culture
            monthsDictionary = new Dictionary<String, Dictionary<int, List<CultureInfo>>>(cultures.Length * 12 * 2);

            foreach (CultureInfo culture in cultures)
            {
                
                for (int i = 1; i <= 12; i++)
                {
                    dt = new DateTime(2016, i, 1);
                    // The short name has its dots trimmed because some cultures write "jan." and
                    // others write "jan". The full name is stored lowercased.
                    String month = dt.ToString("MMM", culture).ToLower().Trim(date_abrevators).Trim(); //Different cultures behave differently with the point char.
                    
                    //we dismiss the short abbreviators because we don't know if it a month or a not, maybe these are days.
                    switch(month)
                    {
                        case "1": case "2": case "3": case "4": case "5": case "6": case "7": case "8":case "9":case "10":case "11": case "12":
                             continue;
                    }
                    if (monthsDictionary.ContainsKey(month) == false)
                    {
                        monthsDictionary[month] = new Dictionary<int, List<CultureInfo>>();
                    }
                    if (monthsDictionary[month].ContainsKey(i) == false)
                    {
                        monthsDictionary[month][i] = new List<CultureInfo>();
                    }
                    monthsDictionary[month][i].Add(culture);

                    String monthFull = dt.ToString("MMMM", culture).ToLower().Trim();
                    if (monthsDictionary.ContainsKey(monthFull) == false)
                    {
                        monthsDictionary[monthFull] = new Dictionary<int, List<CultureInfo>>();
                    }
                    if (monthsDictionary[monthFull].ContainsKey(i) == false)
                    {
                        monthsDictionary[monthFull][i] = new List<CultureInfo>();
                    }
                    monthsDictionary[monthFull][i].Add(culture);
                }
            }
        }

        /// <summary>
        /// Convenience overload that throws away the list of cultures.
        /// </summary>
        public static int getMonthByName(String month)
        {
            List<CultureInfo> cultures = new List<CultureInfo>();
            return getMonthByName(month, out cultures);
        }

        /// <summary>
        /// Returns a month number from 1 to 12, or -1. Lookup order is lastDefinedCulture,
        /// InvariantCulture and CurrentCulture, each with the abbreviated and then the full name
        /// through TryParseExact, and last the lowercased name in the all-culture table. cultures
        /// reports the culture or cultures behind the answer, and is empty when nothing matched.
        /// </summary>
        public static int getMonthByName(String month, out List<CultureInfo> cultures)
        {
            
            cultures = new List<CultureInfo>();
            if (month == null)
            {
                return -1;
            }
            month = month.Trim();
            if (month == "")
            {
                return -1;
            }
            int ret = -1;
            DateTime dtParse;
            if (lastDefinedCulture != null)
            {
                cultures.Add(lastDefinedCulture);
                if (DateTime.TryParseExact(month, "MMM", lastDefinedCulture, DateTimeStyles.None, out dtParse))
                {
                    return dtParse.Month;
                }
                if (DateTime.TryParseExact(month, "MMMM", lastDefinedCulture, DateTimeStyles.None, out dtParse))
                {
                    return dtParse.Month;
                }
            }
            cultures.Clear();
            cultures.Add(CultureInfo.InvariantCulture);
            if (DateTime.TryParseExact(month, "MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtParse))
            {
                return dtParse.Month;
            }
            if (DateTime.TryParseExact(month, "MMMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtParse))
            {
                return dtParse.Month;
            }
            cultures.Clear();
            cultures.Add(CultureInfo.CurrentCulture);
            if (DateTime.TryParseExact(month, "MMM", CultureInfo.CurrentCulture, DateTimeStyles.None, out dtParse))
            {
                return dtParse.Month;
            }
            if (DateTime.TryParseExact(month, "MMMM", CultureInfo.CurrentCulture,DateTimeStyles.None, out dtParse))
            {
                return dtParse.Month;
            }
            // Built on the first lookup that reaches this stage; the field then stays non-null.
            if (WrapperDate.monthsDictionary == null)
            {
                CreateMonthsDictionary();
            }
            cultures.Clear();
            String monthLower = month.ToLower();
            // Cleared only when the lookup reaches the table; earlier returns leave any previous
            // candidate in place for the constructor.
            lastCandidateCulture = null;
            if (monthsDictionary.ContainsKey(monthLower))
            {
                // lastCandidateCulture is set only when exactly one culture entry stands under the
                // single month.
                if (monthsDictionary[monthLower].Count == 1)
                {
                    //If there is only one month, return the first one
                    foreach (var pair in monthsDictionary[monthLower])
                    {
                        ret = pair.Key;
                        if (monthsDictionary[monthLower][ret].Count == 1)
                        {
                            //Only one culture supports this translation, LastDefinedCulture can be this culture
                            lastCandidateCulture = pair.Value[0];
                        }
                        return ret;
                    }
                }
                // For a name shared by several months, the month that lists lastDefinedCulture
                // wins; if none lists it, ret stays -1 and the name counts as unknown.
                if (lastDefinedCulture != null)
                {
                    foreach (var value in monthsDictionary[monthLower])
                    {
                        foreach (CultureInfo culture in value.Value)
                        {
                            //search the last defined culture in the list
                            if (culture == lastDefinedCulture)
                            {
                                return value.Key;
                            }
                        }
                    }
                }  
                else
                {
                    // Months are scanned in dictionary order and the first culture whose
                    // lowercased EnglishName exactly equals a listed word decides the month and
                    // becomes the candidate. If none match, ret holds the last month scanned and
                    // cultures gets that month's list.
                    foreach (var value in monthsDictionary[monthLower])
                    {
                        // The name is ambiguous between languages, so a few preferred languages are searched first.
                        ret = value.Key;
                        foreach (CultureInfo culture in value.Value)
                        {
                            String EnglishName = culture.EnglishName.ToLower();
                            if (EnglishName == "turkish" || EnglishName == "arabic" || EnglishName == "albania" || EnglishName == "crotian"
                                || EnglishName == "polish" || EnglishName == "portuguese")
                            {
								lastCandidateCulture = culture;
								ret = value.Key;
                                return ret;
                            }
                        }
                    }
                }
                // For -1 there is no key, so cultures stays empty.
                if (monthsDictionary[monthLower].ContainsKey(ret))
                {
                    cultures = monthsDictionary[monthLower][ret];
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns whether str reads as a date, setting _date, _format and the flags through
        /// _checkDate. The first, second and third numbers found go into month, year and day in
        /// that order whatever they mean; the labelled blocks then read these slots in different
        /// day, month and year orders.
        /// </summary>
        private bool parseDate(String str, bool useDefinedFormat = false)
        {
            str = str.Trim(date_trim_chars);
            if (str.Length == 0)
            {
                return false;
            }
            String[] datePtr = str.Split(date_separators, StringSplitOptions.RemoveEmptyEntries);
            // A single token is split at every change between digit and non-digit, e.g.
            // "12jan2012" becomes "12/jan/2012".
            if (datePtr.Length == 1 && str.Length > 0)
            {
                Char c = str[0];
                bool isNum = c >= '0' && c <= '9';
                String dates = c.ToString();
                for (int i = 1; i < str.Length; i++)
                {
                    c = str[i];
                    bool newIsNum = c >= '0' && c <= '9';
                    if (newIsNum != isNum)
                    {
                        dates += "/";
                    }
                    isNum = newIsNum;
                    dates += c.ToString();
                }
                // Only if a split point was added; otherwise an eight-digit number is cut into
                // four, two and two digits, e.g. "20120502" into 2012, 05, 02.
                if (dates.Length > str.Length)
                {
                    datePtr = dates.Split(date_separators, StringSplitOptions.RemoveEmptyEntries);
                }
                else //try for special formats
                   {
                    int isNumber = 0;
                    if (str.Length == 8 && int.TryParse(str, out isNumber))
                    {
                        datePtr = new String[] { str.Substring(0, 4), str.Substring(4, 2), str.Substring(6, 2) };
                    }
                }
            }
            // Fewer than two parts can only match the today and yesterday words, compared after
            // lowercasing; _date then includes the current time of day.
            if (datePtr.Length < 2)
                {
                String lower_str = str.ToLower();
                foreach (String st in date_today)
                {
                    if(lower_str == st)
                    {
                        _date = DateTime.Now;
                        return true;
                    }
                }
                
                foreach (string st in date_yesterday)
                {
                    if(lower_str == st)
                    {
                        _date = DateTime.Now.AddDays(-1);
                        return true;
                    }
                }
                return false;
            }
            if (datePtr.Length > 5)
            {
                return false;
            }
            // numbers counts the slots filled, monthFormatCounter the parts read as month names,
            // monthUndefinedCounter the parts whose value is 0.
            int month = -1, year = -1, day = -1, numbers = 0;
            int monthFormatCounter = 0;
            int monthUndefinedCounter = 0;
            foreach (string dateTmp in datePtr)
            {
                int tmpNumber = -1;
                String forParsingDateTmp = dateTmp;
                if (dateTmp.Length > 0)
                {
                    Char firstChar = dateTmp[0];
                    // A part starting with a digit keeps only its digits, so "2nd" reads as 2.
                    if (firstChar.ToString().Any(char.IsDigit))
                    {
                        forParsingDateTmp = new string((from c in forParsingDateTmp where char.IsDigit(c) select c).ToArray());
                    }
                }
                // Parts that are not numbers, parts of exactly three characters (digits included)
                // and parts starting with "00" go to month-name lookup, so "jan" or "may" is read
                // as a month.
                if (int.TryParse(forParsingDateTmp, out tmpNumber) == false || dateTmp.Length == 3 || forParsingDateTmp.StartsWith("00"))
                {
                    tmpNumber = -1;
                    tmpNumber = WrapperDate.getMonthByName(dateTmp);
                    if (tmpNumber < 0)
                    {
                        //Last date could be "09:11:23 10/11/2012"
                        if (dateTmp.Contains(":") == true)
                        {
                            // A part containing ':' that is not a month name takes its number from
                            // the last piece of the first token split at a space or 'T'; if that
                            // fails the part is skipped.
                            String[] hourDatePtr = datePtr[0].Split(time_separators_from_date);//Separate the date from the hour by ' '
                            if (int.TryParse(hourDatePtr[hourDatePtr.Length - 1], out tmpNumber) == false)
                            {
                                tmpNumber = -1;
                            }
                        }
                    }
                    else
                    {
                        ++monthFormatCounter;
                        // A second month name means the text is not a date.
                        if (monthFormatCounter > 1)
                        {
                            return false;
                        }
                    }
                }
                if (tmpNumber == 0)
                {
                    ++monthUndefinedCounter;
                }

                // Values fill the slots in order; a fourth number stops the loop, e.g.
                // "02.05.2012" gives month=2, year=5, day=2012.
                if (tmpNumber >= 0)
                {
                    if (numbers == 0)
                    {
                        month = tmpNumber;
                    }
                    else if (numbers == 1)
                    {
                        year = tmpNumber;
                    }
                    else if (numbers == 2)
                    {
                        day = tmpNumber;
                    }
                    else //error
                    {
                        break;
                    }
                    ++numbers;
                }
                else //reset because a date should start by numbers
                   {
                    // A non-number right after the first number drops it, so only a run of numbers
                    // is kept; after two numbers no reset happens.
                    if (numbers == 1)
                    {
                        numbers = 0;
                    }
                }
            }
            // Rejects when fewer than two numbers were taken, more than one part was left over, or
            // two or more parts were zero.
            if (numbers < 2 || (datePtr.Length - numbers) > 1 || monthUndefinedCounter > 1) //error(maybe), or fusion problem
            {
                return false; //undefined
            }

            if (month < 0 && year < 0)
            {
                return false;
            }
            if (numbers == 3)
            {
                // All three slots must be set and sum to at least 2. The switch jumps to the label
                // for the instance's format, or else for the last unambiguous three-part format,
                // so that order is tried first.
                if (month < 0 || year < 0 || day < 0 || (month + year + day) < 2)
                {
                    return false;
                }
                int exactDate = 0;
                String defaultFormat = _format;
                bool isDefaultFormat = false;
                if (defaultFormat.Length == 0 && lastDefinedFormat3.Length > 0)
                {
                    defaultFormat = lastDefinedFormat3;
                    isDefaultFormat = true;
                }

                switch (defaultFormat)
                {
                    case "mmddyyyy":
                    case "mmddyy":
                        goto _format_mmddyyyy;
                    case "yyyymmdd":
                        goto _format_yyyymmdd;
                    case "yyyyddmm":
                        goto _format_yyyyddmm;
                }
            // Reads day, month, year. For "02.05.2012" this gives 2 May 2012, then the next label
            // also fits with 5 February 2012, so exactDate is 2, formatDefined is false and _date
            // keeps the later one.
            _format_ddmmyyyy:
                if (_checkDate(month, year, day))
                {
                    _format = "ddmmyy";
                    ++exactDate;
                    // Stops as soon as the fitted order is the one tried first.
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                // A reparse from the format setter tries only the first order it jumped to.
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                // If the remembered order failed and nothing fitted yet, restart from the first
                // label so every order is tried.
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_ddmmyyyy;
                }
            // Reads month, day, year.
            _format_mmddyyyy:
                if (_checkDate(year, month, day))
                {
                    _format = "mmddyy";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_ddmmyyyy;
                }
            // Reads a first part over 1000 as the year, then month and day; for "20120502" only
            // this order fits, so the format is stored as the default.
            _format_yyyymmdd:
                if (month > 1000 && _checkDate(day, year, month))
                {
                    _format = "yyyymmdd";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_ddmmyyyy;
                }
            // Needs the second part over 1000 as the year, with the first part as month and the
            // third as day.
            _format_yyyyddmm:
                if (year > 1000 && _checkDate(day, month, year))
                {
                    _format = "yyyyddmm";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (!useDefinedFormat)
                {
                    if (isDefaultFormat && exactDate == 0)
                    {
                        isDefaultFormat = false;
                        goto _format_ddmmyyyy;
                    }
                }
            // _date holds the last order that fitted; the format is remembered only when exactly
            // one fitted, or when formatDefined stayed true for a setter reparse.
            lastBreak:
                if (!useDefinedFormat)
                {
                    _formatDefined = exactDate == 1;
                }
                if (_formatDefined)
                {
                    WrapperDate.lastDefinedFormat3 = _format;
                }
                return exactDate > 0;
            }
            else if (month >= 0 && year >= 0 && month + year >= 2)
            {
                // Two-part case: both slots must be set and sum to at least 2; the switch works as
                // in the three-part case.
                int exactDate = 0;

                String defaultFormat = _format;
                bool isDefaultFormat = false;
                if (defaultFormat.Length == 0 && lastDefinedFormat2.Length > 0)
                {
                    defaultFormat = lastDefinedFormat2;
                    isDefaultFormat = true;
                }

                switch (defaultFormat)
                {
                    case "mmdd":
                        goto _format_10;
                    case "yyyyddmm":
                    case "yyyymmdd":
                    case "yyyymm":
                        goto _format_11;
                    case "mmddyyyy":
                    case "ddmmyyyy":
                    case "mmyyyy":
                        goto _format_12;
                }
            // Reads day, month with the current year. For "3.4" both this and the next label fit
            // (3 April, then 4 March), so the result is 4 March, "mmdd", undefined format.
            _format_09:
                if (_checkDate(month, year, -1))
                {
                    _format = "ddmm";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_09;
                }
            // Reads month, day with the current year.
            _format_10:
                if (_checkDate(year, month, -1))
                {
                    _format = "mmdd";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_09;
                }
            // Reads a year over 1000 and then a month; the day becomes 1 and is flagged as
            // undefined.
            _format_11:
                if (month > 1000 && _checkDate(-1, year, month))
                {
                    _format = "yyyymm";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (useDefinedFormat)
                {
                    goto lastBreak;
                }
                if (isDefaultFormat && exactDate == 0)
                {
                    isDefaultFormat = false;
                    goto _format_09;
                }
            // Reads month and then a year over 1000, e.g. "05.2012" gives 1 May 2012 with the day
            // flagged as undefined.
            _format_12:
                if (year > 1000 && _checkDate(-1, month, year))
                {
                    _format = "mmyyyy";
                    ++exactDate;
                    if (defaultFormat == _format)
                    {
                        goto lastBreak;
                    }
                }
                if (!useDefinedFormat)
                {
                    if (isDefaultFormat && exactDate == 0)
                    {
                        isDefaultFormat = false;
                        goto _format_09;
                    }
                }
            lastBreak:
                if (!useDefinedFormat)
                {
                    _formatDefined = exactDate == 1;
                }
                if (_formatDefined)
                {
                    WrapperDate.lastDefinedFormat2 = _format;
                }
                return exactDate > 0;
            }
            return false;
        }

        /// <summary>
        /// Expands _format with this string's separator after each field, then cuts the final
        /// separator, e.g. "mmddyy" with "/" gives "05/02/12". "yyyy" is replaced before "yy", so a
        /// four-letter year is not also matched as two.
        /// </summary>
        public String getFormatedDate(DateTime dt)
        {
            String ret = "";
            String sep = getDateSeparator();
            ret = format;
            ret = ret.Replace("dd", dt.Day.ToString("00") + sep);
            ret = ret.Replace("mm", dt.Month.ToString("00") + sep);
            ret = ret.Replace("yyyy", dt.Year.ToString() + sep);
            ret = ret.Replace("yy", getTwoDigitsYear(dt.Year).ToString() + sep);
            ret = ret.Remove(ret.Length - sep.Length);
            return ret;
        }

        /// <summary>
        /// Returns the first entry of date_separators found in originalString, so "/" is chosen
        /// over "-" when both appear; returns "" when none appear.
        /// </summary>
        public String getDateSeparator()
        {
            foreach (String separator in date_separators)
            {
                if (originalString.Contains(separator))
                {
                    return separator.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Keeps the last two digits, e.g. 2012 gives 12; values under 100 are returned as they
        /// are.
        /// </summary>
        public static int getTwoDigitsYear(int year)
        {
            if (year < 100)
            {
                return year;
            }
            year = year - ((year / 100) * 100); //COVER FOR YEARS DIVISIBLE BY 100
            return year;
        }

        /// <summary>
        /// Tries every run of three consecutive tokens joined with '.', accepting only dates with
        /// year and day given, then every pair of tokens. Each try builds a new WrapperDate, so the
        /// shared format and culture memory changes even for failed windows.
        /// </summary>
        public static WrapperDate extractDate(String str)
        {
            if (str == null || str.Length == 0)
            {
                return null;
            }
            String[] strPtr = str.Split(date_separators, StringSplitOptions.RemoveEmptyEntries);
            WrapperDate wDate = null;
            for (int i = 0; i < strPtr.Length - 2; i++)
            {
                String strDate = strPtr[i] + "." + strPtr[i + 1] + "." + strPtr[i + 2];
                wDate = new WrapperDate(strDate);
                if (wDate.isDate && wDate.isYearUndefined() == false && wDate.isDayUndefined() == false)
                {
                    return wDate;
                }
            }
            for (int i = 0; i < strPtr.Length - 1; i++)
            {
                String strDate = strPtr[i] + "." + strPtr[i + 1];
                wDate = new WrapperDate(strDate);
                if (wDate.isDate)
                {
                    return wDate;
                }
            }
            return null;
        }

        static char[] extract_separators = new char[] { '\n', '\t', '\r' };
        /// <summary>
        /// Splits the text into lines at newline, tab and carriage return and searches each line
        /// for three-token dates, skipping the two tokens a match used. Tokens at the start of a
        /// window that does not match are added to str_without_dates, each followed by a space.
        /// Pairs of tokens are tried only while no date has been found yet, so once a line yields a
        /// three-part date, later lines are searched for three-part dates only.
        /// </summary>
        public static List<WrapperDate> getAllDates(String str, out String str_without_dates)
        {
            str_without_dates = "";
            List<WrapperDate> dates = new List<WrapperDate>(3);
            if (str == null || str.Length == 0)
            {
                return dates;
            }
            String[] strCandidates = str.Split(extract_separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (String strCandidate in strCandidates)
            {
                String[] strPtr = strCandidate.Split(date_separators, StringSplitOptions.RemoveEmptyEntries);
                if (strPtr.Length >= 2)
                {
                    WrapperDate wDate = null;
                    for (int i = 0; i < strPtr.Length - 2; i++)
                    {
                        String strDate = strPtr[i] + "." + strPtr[i + 1] + "." + strPtr[i + 2];
                        wDate = new WrapperDate(strDate);
                        if (wDate.isDate && wDate.isYearUndefined() == false && wDate.isDayUndefined() == false)
                        {
                            dates.Add(wDate);
                            i = i + 2;
                        }
                        else //Not a Date!
                        {
                            str_without_dates = str_without_dates + strPtr[i] + " ";

                        }
                    }
                    if (dates.Count == 0)
                    {
                        for (int i = 0; i < strPtr.Length - 1; i++)
                        {
                            String strDate = strPtr[i] + "." + strPtr[i + 1];
                            wDate = new WrapperDate(strDate);
                            if (wDate.isDate)
                            {
                                dates.Add(wDate);
                                i++;
                            }
                            else //Not a Date!
                            {
                                str_without_dates = str_without_dates + strPtr[i] + " ";

                            }
                        }
                    }
                }
            }
            return dates;
        }

        /// <summary>
        /// Builds a date from day, month and year and stores it in _date; an impossible date is
        /// rejected through the exception from the DateTime constructor. Every success overwrites
        /// _date, so when several orders are tried the last valid one remains.
        /// </summary>
        private bool _checkDate(int d, int m, int y)
        {
            try
            {
                // Years more than 100 after the current one are rejected.
                if (y > DateTime.Now.Year + 100)
                {
                    return false;
                }
                bool yearUndefined = false;
                if (y < 0)
                {
                    y = DateTime.Now.Year;
                    // The year flag is set only when the date is valid. The day flag is set even
                    // when the check then fails, and neither flag is ever cleared.
                    yearUndefined = true;
                }
                // Years below 1000 count as short years: values less than the current two-digit
                // year plus 30 go into the 2000s, the rest into the 1900s.
                if (y < 1000) //Case of two years digits
                {
                    if (y < DateTime.Now.Year + 30 - 2000)
                    {
                        y = y + 2000;
                    }
                    else
                    {
                        y = y + 1900;
                    }
                }
                if (d < 0)
                {
                    d = 1;
                    _dayUndefined = true;
                }
                _date = new DateTime(y, m, d);
                _yearUndefined |= yearUndefined;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the first eight characters as year, month and day, joins them with '-' and returns
        /// that text only if it parses as a date, e.g. "20120502120000" gives "2012-05-02";
        /// otherwise "".
        /// </summary>
        public static string OFXtoDBDate(String ofxdate)
        {
            if (ofxdate == null || ofxdate.Length < 8)
            {
                return "";
            }
            String tmpDate = ofxdate.Substring(0, 4) + "-" + ofxdate.Substring(4, 2) + "-" + ofxdate.Substring(6, 2);
            WrapperDate wd = new WrapperDate(tmpDate);
            if (wd.isDate)
            {
                return tmpDate;
            }
            return "";
        }

        /// <summary>
        /// Tries the text with apostrophes replaced by '/', then the text as given; returns null
        /// for null, for text under five characters or when neither attempt parses.
        /// </summary>
        public static WrapperDate QIFtoWrapperDate(String qifdate)
        {
            if (qifdate == null || qifdate.Length < 5) //e.g. 2/6/2011
            {
                return null;
            }
            String tmpDate = qifdate.Replace("'", "/"); //Replace alternate two year separator '
            WrapperDate wd = new WrapperDate(tmpDate);
            if (wd.isDate)
            {
                return wd;
            }
            wd = new WrapperDate(qifdate);
            if (wd.isDate)
            {
                return wd;
            }
            return null;
        }

        /// <summary>
        /// Upper limit counts 365-day years up to 30 years after the current one; it is computed
        /// once when the type is first used.
        /// </summary>
        private static int MaxExcelDays = ((30 + DateTime.Now.Year) - 1900) * 365;
        private static int MinExcelDays = 29200;// 79 years(1979)
        /// <summary>
        /// Accepts a number within the two limits as an OLE Automation date serial and returns it
        /// as "yyyy-MM-dd"; otherwise, or when FromOADate throws, dbdate is the input unchanged and
        /// the result is false.
        /// </summary>
        public static bool GetExcelDateIfDate(String datestr, out String dbdate)
        {
            double number;
            if (WrapperNumber.TryParseDoubleInvariant(datestr, out number))
            {
                try
                {
                    if (number < MinExcelDays || number > MaxExcelDays)
                    {
                        dbdate = datestr;
                        return false;
                    }
                    DateTime dt = DateTime.FromOADate(number);
                    dbdate = WrapperDate.toStringSortableDate(dt);
                    
                    return true;
                }
                catch { }
            }
            dbdate = datestr;
            return false;
        }

    }
}
