/*
 * Parses amount text into a double. It finds the first and last digits and checks any text before
 * or after them with WrapperCurrency.isCurrencySymbol. From the pattern of '.', ',' and space
 * separators it decides which act as thousands marks and which as the decimal mark, rebuilds an
 * en-US numeral and parses it. The sign comes from minus marks, brackets or a trailing "DR".
 * numberType and format record what kind of number and which grouping was recognised.
 */
using System;
using System.Linq;
using System.Globalization;

namespace Talremex.DataExtraction.Wrapper
{
    public class WrapperNumber
    {
        public enum NumberType { Amount = 0, Float, Integer, Undefined };

        private String originalString;

        public WrapperNumber()
        {
            
        }

        /// <summary>
        /// Parses at once; number stays 0 unless parsing succeeded.
        /// </summary>
        public WrapperNumber(String str)
        {
            originalString = str;
            _isNumber = parseNumber(str);
        }

        /// <summary>
        /// Skips parsing, so format stays null and currencyText empty.
        /// </summary>
        public WrapperNumber(double num, NumberType numType)
        {
            _isNumber = true;
            _number = num;
            _numberType = numType;
        }

        public bool isNumber
        {
            get
            {
                return _isNumber;
            }
        }

        public bool formatDefined
        {
            get
            {
                return _formatDefined;
            }
        }

        public string format
        {
            get
            {
                return _format;
            }
        }

        public double number
        {
            get
            {
                return _number;
            }
            set
            {
                _number = value;
            }
        }

        public string currencyText
        {
            get
            {
                return _currencyText;
            }
        }

        public NumberType numberType
        {
            get
            {
                return _numberType;
            }
            set
            {
                _numberType = value;
            }
        }

        /// <summary>
        /// Used as split characters so that only the separators between digit groups remain.
        /// </summary>
        static char[] integers = new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' };

        private bool _isNumber;

        private bool _formatDefined;

        private String _format;

        private double _number;

        private String _currencyText = "";

        private NumberType _numberType = NumberType.Undefined;

        /// <summary>
        /// en-US format so the rebuilt numeral, which always uses '.' as decimal mark, parses the
        /// same under any current culture.
        /// </summary>
        public static NumberFormatInfo nfi = CultureInfo.GetCultureInfo("en-US").NumberFormat;

        private static char[] numberSeparators = new char[] { ',', '.', ' ' };

        /// <summary>
        /// Trimmed from the start of a currency prefix so the sign is not taken as currency.
        /// </summary>
        private static char[] signSeparators = new char[] { '➖', '–', '-', '−', '+', '(', ')' };

        /// <summary>
        /// Any of these in the text before the first digit makes the value negative; '+' is not
        /// listed, so "+12" stays positive.
        /// </summary>
        private static string[] minusSeparators = new string[] { "-", "➖", "–", "(", ")", "DR", "−" };

        private static char[] numberTrimChars = new char[] { ' ', '\t', '?' };

        private bool parseNumber(String str)
        {
            _formatDefined = false;
            str = str.Trim(numberTrimChars);
            if (str.Length == 0)
            {
                return false;
            }
            String initial = "";
            Char initialCharType = ' ';
            int CurrencyBeforePos = -1;
            int Pos = -1;
            bool firstNumberFound = false;
            // Pos ends on the first digit; the last character before it that is not a space, '.'
            // or ',' is kept with its position, e.g. "-$12" gives '$' at 1.
            foreach (Char c in str)
            {
                Pos++;
                if (c >= '0' && c <= '9')
                {
                    firstNumberFound = true;
                    break;
                }
                else if (c != ' ' && c != '.' && c != ',')
                {
                    initialCharType = c;
                    CurrencyBeforePos = Pos;
                }
            }
            if (firstNumberFound == false) //Number is empty
            {
                return false;
            }

            char EndSign = ' ';
            int CurrencyAfterPos = -1;
            int lastDigitPos = str.Length - 1;
            // lastDigitPos ends on the last digit; EndSign is the non-space character nearest
            // after it, e.g. "12 USD" gives 'U' at 3.
            for (; lastDigitPos > Pos; lastDigitPos--)
            {
                Char c = str[lastDigitPos];
                if (c >= '0' && c <= '9')
                {
                    break;
                }
                else if (c != ' ')
                {
                    EndSign = c;
                    CurrencyAfterPos = lastDigitPos;
                }
            }
            int valStart = CurrencyBeforePos;
            // A sign directly before the digits is left out of the currency prefix, e.g. "$-12"
            // gives the prefix "$".
            switch (initialCharType)
            {
                case '−':
                case '➖':
                case '–':
                case '-':
                case '+':
                case '.':
                case ',':
                    valStart = CurrencyBeforePos - 1;
                    break;
                default:
                    break;
            }

            if (EndSign == '-' || EndSign == ')')
            {
                // A trailing '-' or ')' is a sign, so the suffix check starts one character later;
                // for "(12)" this moves past the end and the check is skipped.
                CurrencyAfterPos++;
            }

            String initialCurrency = "";
            if (valStart >= 0)
            {
                // Everything up to valStart, with leading signs and "DR" removed, e.g. "-$12"
                // gives "-$" and then "$"; text that is not a currency symbol rejects the number.
                initialCurrency = str.Substring(0, valStart + 1).TrimStart(signSeparators).Replace("DR", "").Trim();
            }
            if (initialCurrency.Length > 0)
            {
                initialCurrency = cleanUnicodeSpecialChars(initialCurrency);
                if (initialCurrency.Length > 0 && WrapperCurrency.isCurrencySymbol(initialCurrency) == false)
                {
                    return false;
                }
                _currencyText = initialCurrency;
            }
            if (CurrencyAfterPos >= 0 && CurrencyAfterPos < str.Length)
            {
                initialCurrency = str.Substring(CurrencyAfterPos).Trim();
                initialCurrency = cleanUnicodeSpecialChars(initialCurrency);
                if (initialCurrency != "DR" && (initialCurrency.Length > 1 || (initialCurrency.Length == 1 && (initialCurrency[0] < (char)0x2000 || initialCurrency[0] > (char)0x206f))))//Last is for thousand separator varieties.
                {
                    if (initialCurrency.Length > 0 && WrapperCurrency.isCurrencySymbol(initialCurrency) == false)
                    {
                        return false;
                    }
                    _currencyText = initialCurrency;
                }
            }

            // A leading '.' or ',' gets a 0 in front, e.g. ".5" becomes "0.5".
            if (Pos > 0)
            {
                Char c = str[Pos - 1];
                if (c == '.' || c == ',')
                {
                    initial = "0" + c;
                }
            }
            Char lastChar = ' ';
            // Copies the digit span, dropping a space that follows '.' or ',', e.g. "1, 234"
            // becomes "1,234".
            for (; Pos <= lastDigitPos; Pos++)
            {
                Char c = str[Pos];
                if (Pos > 0 && c == ' ')
                {
                    switch (lastChar)
                    {
                        case '.':
                        case ',':
                            continue;
                    }
                }
                initial = initial + c;
                lastChar = c;
            }
            // The non-digit runs are the separators in order; changes counts switches between
            // kinds, e.g. "1.234.567,89" gives 1. A third kind, or a repeat after a switch as in
            // "1,234.5.6", rejects.
            String[] dotTest = initial.Split(integers, StringSplitOptions.RemoveEmptyEntries);
            String lastDot = "";
            int changes = -1;
            foreach (String x in dotTest)
            {
                if (lastDot != x)
                {
                    changes++;
                    if (changes > 1)
                    {
                        return false;//2.3.4 //Error!
                    }
                }
                else if (changes == 1)
                {
                    return false; //2,3,4 Error!
                }
                lastDot = x;
            }

            String sb = "";

            if (changes == -1) //It is an integer
            {
                // A plain integer with a currency is accepted only as one to three digits not
                // starting with 0, e.g. "$12" but not "$1234".
                if (_currencyText.Length > 0)
                {
                    if (initial.Length <= 3 && initial.Length > 0 && initial[0] != '0') //Currency
                    {
                        _numberType = NumberType.Amount;
                    }
                    else
                    {
                        return false; //It seems to be an incorrect date or a bad number
                    }
                }
                else
                {
                    _numberType = NumberType.Integer;
                }
                sb = initial;
            }
            else
            {
                String[] splitted = initial.Split(numberSeparators, StringSplitOptions.None);
                if (changes == 0) //x,x or x.x or 1 1 1 1
                {
                    if (splitted.Length == 2) //x,x or x.x
                    {
                        // Exactly three digits after one separator are read as thousands, so
                        // "1,234" becomes 1234, unless a lone 0 stands before them (".125" is 0.125).
                        if (splitted[1].Length == 3 && splitted[0] != "0")
                        {
                            sb = sb + splitted[0] + splitted[1];
                            _format = "000.000";
                            _numberType = NumberType.Amount;
                        }
                        else if (splitted[1].Length < 3)
                        {
                            // One or two decimals, e.g. "12.5", are read as a decimal amount.
                            sb = sb + splitted[0] + "." + splitted[1];//But if length is more than 2, pay attention that it is not a date.
                            _format = "000.000";
                            _numberType = NumberType.Amount;
                        }
                        else
                        {
                            sb = sb + splitted[0] + "." + splitted[1];//But if length is more than 2, pay attention that it is not a date.
                            _format = "000.000";
                            // A space before three or more digits, as in "1 2345", is not a
                            // number.
                            if (lastDot == " ")
                            {
                                return false; //1
                            }
                            else
                            {
                                // lastSents reads the digits after the first two decimals; when
                                // they are zero, as in "1.2300", the type is Amount, otherwise, as
                                // in "1.2345", Float.
                                int lastSents = 1;
                                if (splitted[1].Length > 2 && int.TryParse(splitted[1].Substring(2, splitted[1].Length - 2), out lastSents) && lastSents == 0)
                                {
                                    _numberType = NumberType.Amount;
                                }
                                else
                                {
                                    _numberType = NumberType.Float;
                                }
                            }
                        }
                    }
                    if (splitted.Length > 2) //x.x.x or x,x,x
                        {
                        // Repeated single separator: the first group may have up to three digits
                        // and each later group must have exactly three, e.g. "1.234.567" gives
                        // 1234567.
                        int fNum = 0;
                        foreach (String str2 in splitted)
                        {
                            if (fNum == 0 && str2.Length > 3) //First cannot be more than 3 digits
                                {
                                return false;
                            }
                            if (fNum > 0 && str2.Length != 3)//Others must always be 3 digits number
                                {
                                return false;
                            }
                            sb = sb + str2;
                            fNum++;
                        }
                        _format = "000,000,000";
                        _numberType = NumberType.Amount;
                    }
                }
                else if (changes == 1) //x.x.x,x or x,x,x.x
                    {
                    // Two kinds of separator: the last group is the decimal part of any length and
                    // the others follow the grouping rule, e.g. "1.234,56" gives "1234.56".
                    int fNum = 0;
                    foreach (String str2 in splitted)
                    {
                        if (fNum == 0 && str2.Length > 3) //First cannot be more than 3 digits
                            {
                            return false;
                        }
                        if (fNum > 0 && fNum < (splitted.Length - 1) && str2.Length != 3) //Others must always be 3 digits number
                            {
                            return false;
                        }
                        if (fNum == (splitted.Length - 1))
                        {
                            sb = sb + "." + str2;
                        }
                        else
                        {
                            sb = sb + str2;
                        }
                        fNum++;
                    }
                    _format = "000,000,000.0";
                    _numberType = NumberType.Amount;
                }
                else
                {
                    return false; //1,2,3.2,1,2
                }
            }
            if (sb.Length == 0)
            {
                // Used when no rule rebuilt the text, such as "1a2"; TryParse then judges the raw
                // span.
                sb = initial;
            }
            bool isNegative = false;
            // Looks for minus marks in the text up to and including the last character before the
            // first digit; with no such character this part is empty.
            if (str.Length > CurrencyBeforePos)
            {
                String initialSign = str.Substring(0, CurrencyBeforePos + 1);
                if (initialSign.Length > 0)
                {
                    foreach (String minusSep in minusSeparators)
                    {
                        if (initialSign.Contains(minusSep))
                        {
                            isNegative = true;
                            break;
                        }
                    }
                }
            }
            // Otherwise a trailing "DR" or '-' makes the value negative, or a minus mark found in
            // the text from the start through the first suffix character.
            if (isNegative == false && (str.Length > CurrencyAfterPos || EndSign == '-'))
            {
                // A trailing "DR" or "-" means debit, so the amount is negative.
                if (str.EndsWith("DR") || EndSign == '-')
                {
                    isNegative = true;
                }
                else
                {
                    String initialSign = str.Substring(0, CurrencyAfterPos + 1);
                    if (initialSign.Length > 0)
                    {
                        foreach (String minusSep in minusSeparators)
                        {
                            if (initialSign.Contains(minusSep))
                            {
                                isNegative = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (isNegative)
            {
                sb = "-" + sb;
            }
            // _formatDefined mirrors whether the rebuilt numeral parsed.
            bool ret = double.TryParse(sb, System.Globalization.NumberStyles.Any, nfi, out _number);
            _formatDefined = ret;
            return ret;
        }

        /// <summary>
        /// Removes every character in the Unicode General Punctuation block, which holds special
        /// spaces, zero-width characters and dashes.
        /// </summary>
        public String cleanUnicodeSpecialChars(String str)
        {
            String ret = "";
            for (int i = 0; i < str.Length; i++)
            {
                Char c = str[i];
                if (c < (char)0x2000 || c > (char)0x206f) //Space special chars?!
                {
                    ret += c;
                }
            }
            return ret;
        }



        /// <summary>
        /// Replaces every comma with a dot before parsing, so "1,5" gives 1.5 but "1,234.5" fails;
        /// null input throws, since Replace is called on it.
        /// </summary>
        public static bool TryParseDoubleInvariant(String dblstr, out double number)
        {
            return double.TryParse(dblstr.Replace(",", "."), System.Globalization.NumberStyles.Any, nfi, out number);
        }
    }
}
