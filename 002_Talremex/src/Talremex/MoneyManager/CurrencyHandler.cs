/*
 * Keeps a static table of currencies with their display symbols and rates, a reverse map from
 * unambiguous symbols to codes, and the user's main currency, and converts amounts between
 * currencies. init rebuilds both tables from built-in values, then applies the saved main-currency
 * setting and any saved rate overrides. getCurrencyCode and getBestCurrencyCode turn text holding
 * a code or symbol into a code. The two conversion methods scale an amount by the ratio of two
 * currencies' rates. All state is static, so every caller shares one set of rates and one main
 * currency.
 */
namespace Talremex.MoneyManager
{
    using Talremex;
    using Talremex.Database;
    using Talremex.GUI;
    using System;
    using System.Collections.Generic;

    public class CurrencyHandler
    {
        /// <summary>
        /// Currency code → entry. It stays null until init runs; only ConvertToMainCurrency calls
        /// init on demand, while the lookup methods and ConvertToCurrency use the tables without a
        /// null check.
        /// </summary>
        public static Dictionary<string, CurrencyData> CurrencyDic = null;
        /// <summary>
        /// Maps a display symbol to the one currency code that uses it, so each lookup has a single
        /// answer. Symbols shared by several entries, such as "$", "£", "kr" and "лв", are not in
        /// this map.
        /// </summary>
        public static Dictionary<string, string> CurrencyUniqueSymbolDic = null;
        /// <summary>
        /// Target currency for ConvertToMainCurrency. init replaces it only with a user setting
        /// that names a known code; otherwise it keeps its current value, which may have been set
        /// by an earlier init.
        /// </summary>
        public static string MainCurrencyCode = "USD";
        /// <summary>
        /// Parses the saved rate overrides in init.
        /// </summary>
        private static CBJSONSerializer jsonSerializer = new CBJSONSerializer();

        /// <summary>
        /// Rebuilds both tables from scratch, so calling it again discards earlier rate changes
        /// before the saved ones are reapplied. The steps run in this order: built-in table, symbol
        /// map, main currency, then saved rates. Because the main currency is set before the early
        /// returns, a missing or unreadable rate file still leaves the chosen main currency in
        /// effect.
        /// </summary>
        public static void init(DataBaseCommands dbc)
        {
            // Each code can be added only once, because Dictionary.Add throws ArgumentException on
            // a repeated key. The same rule holds for the symbol map below.
            CurrencyDic = new Dictionary<string, CurrencyData>();
            CurrencyDic.Add("ZWD", new CurrencyData("Zimbabwe Dollar", "Z$", "zw", 0.12));
            CurrencyDic.Add("YER", new CurrencyData("Yemen Rial", "YER", "ye", 215.95));
            CurrencyDic.Add("VND", new CurrencyData("Viet Nam Dong", "₫", "vn", 21005.0));
            CurrencyDic.Add("VEF", new CurrencyData("Venezuela Bolivar Fuerte", "Bs", "ve", 4.2997));
            CurrencyDic.Add("UZS", new CurrencyData("Uzbekistan Som", "лв", "uz", 1984.0));
            CurrencyDic.Add("UYU", new CurrencyData("Uruguay Peso", "$U", "uy", 19.627));
            // USD is 1.0, so each rate reads as units of that currency per dollar, and conversions
            // use only the ratio of two rates. For example, with GBP at 0.6201, converting 10 GBP
            // to USD gives 10 × 1.0 / 0.6201 ≈ 16.13.
            CurrencyDic.Add("USD", new CurrencyData("United States Dollar", "$", "com as io gu mh fm mp pw pr tc us um vg vi", 1.0));
            CurrencyDic.Add("GBP", new CurrencyData("United Kingdom Pound", "£", "gb gg im je gs uk", 0.6201));
            CurrencyDic.Add("UAH", new CurrencyData("Ukraine Hryvna", "₴", "ua", 8.176));
            CurrencyDic.Add("TVD", new CurrencyData("Tuvalu Dollar", "$", "tv", 1.05458));
            CurrencyDic.Add("TRY", new CurrencyData("Turkey Lira", "TRY", "tr", 1.7715));
            CurrencyDic.Add("TTD", new CurrencyData("Trinidad and Tobago Dollar", "TT$", "tt", 6.4619));
            CurrencyDic.Add("THB", new CurrencyData("Thailand Baht", "฿", "th", 30.5247));
            CurrencyDic.Add("TWD", new CurrencyData("Taiwan New Dollar", "NT$", "tw", 28.98));
            CurrencyDic.Add("SYP", new CurrencyData("Syria Pound", "£", "sy", 71.557));
            CurrencyDic.Add("CHF", new CurrencyData("Switzerland Franc", "CHF", "li ch", 0.9138));
            CurrencyDic.Add("SEK", new CurrencyData("Sweden Krona", "kr", "se", 6.4699));
            CurrencyDic.Add("SRD", new CurrencyData("Suriname Dollar", "$", "sr", 3.3));
            CurrencyDic.Add("LKR", new CurrencyData("Sri Lanka Rupee", "₨", "lk", 126.325));
            CurrencyDic.Add("ZAR", new CurrencyData("South Africa Rand", "R", "za", 8.7273));
            CurrencyDic.Add("SOS", new CurrencyData("Somalia Shilling", "S", "so", 1614.9));
            CurrencyDic.Add("SBD", new CurrencyData("Solomon Islands Dollar", "$", "sb", 7.4019));
            CurrencyDic.Add("SGD", new CurrencyData("Singapore Dollar", "$", "sg", 1.2253));
            CurrencyDic.Add("SCR", new CurrencyData("Seychelles Rupee", "₨", "sc", 13.796));
            CurrencyDic.Add("RSD", new CurrencyData("Serbia Dinar", "Дин.", "rs", 84.3));
            CurrencyDic.Add("SAR", new CurrencyData("Saudi Arabia Riyal", "SAR", "sa", 3.755));
            CurrencyDic.Add("SHP", new CurrencyData("Saint Helena Pound", "£", "sh", 0.6201));
            CurrencyDic.Add("RUB", new CurrencyData("Russia Ruble", "руб", "ru", 30.873));
            CurrencyDic.Add("RON", new CurrencyData("Romania New Leu", "lei", "ro", 3.2867));
            CurrencyDic.Add("QAR", new CurrencyData("Qatar Riyal", "QAR", "qa", 3.6421));
            CurrencyDic.Add("PLN", new CurrencyData("Poland Zloty", "zł", "pl", 3.08));
            CurrencyDic.Add("PHP", new CurrencyData("Philippines Peso", "₱", "ph", 40.726));
            CurrencyDic.Add("PEN", new CurrencyData("Peru Nuevo Sol", "S/.", "pe", 2.5933));
            CurrencyDic.Add("PYG", new CurrencyData("Paraguay Guarani", "Gs", "py", 4295.7));
            CurrencyDic.Add("PAB", new CurrencyData("Panama Balboa", "B/.", "pa", 1.0258));
            CurrencyDic.Add("PKR", new CurrencyData("Pakistan Rupee", "₨", "pk", 97.863));
            CurrencyDic.Add("OMR", new CurrencyData("Oman Rial", "OMR", "om", 0.3862));
            CurrencyDic.Add("NOK", new CurrencyData("Norway Krone", "kr", "bv no sj", 5.5328));
            CurrencyDic.Add("NGN", new CurrencyData("Nigeria Naira", "₦", "ng", 157.71));
            CurrencyDic.Add("NIO", new CurrencyData("Nicaragua Cordoba", "C$", "ni", 24.456));
            CurrencyDic.Add("NZD", new CurrencyData("New Zealand Dollar", "$", "ck nz nu pn tk", 1.1959));
            CurrencyDic.Add("ANG", new CurrencyData("Netherlands Antilles Guilder", "ƒ", "an", 1.82));
            CurrencyDic.Add("NPR", new CurrencyData("Nepal Rupee", "₨", "np", 88.426));
            CurrencyDic.Add("NAD", new CurrencyData("Namibia Dollar", "$", "na", 8.8186));
            CurrencyDic.Add("MZN", new CurrencyData("Mozambique Metical", "MT", "mz", 29.58));
            CurrencyDic.Add("MAD", new CurrencyData("Morocco Dirham", "", "ma eh", 8.6031));
            CurrencyDic.Add("MNT", new CurrencyData("Mongolia Tughrik", "₮", "mn", 1390.0));
            CurrencyDic.Add("MXN", new CurrencyData("Mexico Peso", "$", "mx", 12.6603));
            CurrencyDic.Add("MUR", new CurrencyData("Mauritius Rupee", "₨", "mu", 31.739));
            CurrencyDic.Add("MYR", new CurrencyData("Malaysia Ringgit", "RM", "my", 3.0593));
            CurrencyDic.Add("MKD", new CurrencyData("Macedonia Denar", "ден", "mk", 47.443));
            CurrencyDic.Add("LTL", new CurrencyData("Lithuania Litas", "Lt", "lt", 2.6259));
            CurrencyDic.Add("LRD", new CurrencyData("Liberia Dollar", "$", "lr", 74.36));
            CurrencyDic.Add("LBP", new CurrencyData("Lebanon Pound", "£", "lb", 1526.0));
            CurrencyDic.Add("LVL", new CurrencyData("Latvia Lat", "Ls", "lv", 0.53));
            CurrencyDic.Add("LAK", new CurrencyData("Laos Kip", "₭", "la", 8108.9));
            CurrencyDic.Add("KGS", new CurrencyData("Kyrgyzstan Som", "лв", "kg", 47.412));
            CurrencyDic.Add("KRW", new CurrencyData("Korea (South)) Won", "₩", "kr", 1069.18));
            CurrencyDic.Add("KPW", new CurrencyData("Korea (North)) Won", "₩", "kp", 135.0));
            CurrencyDic.Add("KZT", new CurrencyData("Kazakhstan Tenge", "лв", "kz", 152.28));
            // Written as 1.0 divided by a value, which gives the same per-dollar form as the other
            // entries.
            CurrencyDic.Add("JEP", new CurrencyData("Jersey Pound", "£", "je", 1.0 / 1.60602));
            CurrencyDic.Add("JPY", new CurrencyData("Japan Yen", "¥", "jp", 89.1921));
            CurrencyDic.Add("JMD", new CurrencyData("Jamaica Dollar", "J$", "jm", 93.393));
            CurrencyDic.Add("ILS", new CurrencyData("Israel Shekel", "₪", "il", 3.7437));
            CurrencyDic.Add("IMP", new CurrencyData("Isle of Man Pound", "£", "im", 1.0 / 1.60602));
            CurrencyDic.Add("IRR", new CurrencyData("Iran Rial", "IRR", "ir", 12381.0));
            CurrencyDic.Add("IDR", new CurrencyData("Indonesia Rupiah", "Rp", "id", 9661.84));
            CurrencyDic.Add("INR", new CurrencyData("India Rupee", "INR", "in", 54.978));
            CurrencyDic.Add("ISK", new CurrencyData("Iceland Krona", "kr", "is", 127.91));
            CurrencyDic.Add("HUF", new CurrencyData("Hungary Forint", "Ft", "hu", 222.135));
            CurrencyDic.Add("HKD", new CurrencyData("Hong Kong Dollar", "$", "hk", 7.7524));
            CurrencyDic.Add("HNL", new CurrencyData("Honduras Lempira", "L", "hn", 20.154));
            CurrencyDic.Add("GYD", new CurrencyData("Guyana Dollar", "$", "gy", 200.01));
            CurrencyDic.Add("GGP", new CurrencyData("Guernsey Pound", "£", "gg", 1.0 / 1.60605));
            CurrencyDic.Add("GTQ", new CurrencyData("Guatemala Quetzal", "Q", "gt", 8.0113));
            CurrencyDic.Add("GIP", new CurrencyData("Gibraltar Pound", "£", "gi", 0.62));
            CurrencyDic.Add("GHC", new CurrencyData("Ghana Cedis", "¢", "gh", 19022.0));
            CurrencyDic.Add("FJD", new CurrencyData("Fiji Dollar", "$", "fj", 1.7778));
            CurrencyDic.Add("FKP", new CurrencyData("Falkland Islands Pound", "£", "fk", 0.62));
            CurrencyDic.Add("EUR", new CurrencyData("Euro Member Countries", "€", "ad at be eu.int fi fr gf tf de gr gp ie it lu mq yt mc me nl pt re pm es va", 0.7495));
            CurrencyDic.Add("EEK", new CurrencyData("Estonia Kroon", "kr", "ee", 1.0 / 0.0853832));
            CurrencyDic.Add("SVC", new CurrencyData("El Salvador Colon", "$", "sv", 8.8723));
            CurrencyDic.Add("EGP", new CurrencyData("Egypt Pound", "£", "eg", 6.5585));
            CurrencyDic.Add("XCD", new CurrencyData("East Caribbean Dollar", "$", "ai aq ag dm gd ms kn lc vc", 2.7169));
            CurrencyDic.Add("DOP", new CurrencyData("Dominican Republic Peso", "RD$", "do", 40.67));
            CurrencyDic.Add("DKK", new CurrencyData("Denmark Krone", "kr", "dk fo gl", 5.5926));
            CurrencyDic.Add("CZK", new CurrencyData("Czech Republic Koruna", "Kč", "cz", 19.2615));
            CurrencyDic.Add("CUP", new CurrencyData("Cuba Peso", "₱", "cu", 23.1481));
            CurrencyDic.Add("HRK", new CurrencyData("Croatia Kuna", "kn", "hr", 5.666));
            CurrencyDic.Add("CRC", new CurrencyData("Costa Rica Colon", "₡", "cr", 505.64));
            CurrencyDic.Add("COP", new CurrencyData("Colombia Peso", "$", "co", 1764.0));
            CurrencyDic.Add("CNY", new CurrencyData("China Yuan Renminbi", "¥", "cn", 6.2772));
            CurrencyDic.Add("CLP", new CurrencyData("Chile Peso", "$", "cl", 473.2));
            CurrencyDic.Add("XPF", new CurrencyData("CFP Franc", "", "nc pf wf", 89.42));
            CurrencyDic.Add("XAF", new CurrencyData("CFA Franc BEAC", "", "cm cf td cg gq ga", 491.83));
            CurrencyDic.Add("XOF", new CurrencyData("CFA Franc BCEAO", "", "bj bf ci ml ne sn tg", 491.83));
            CurrencyDic.Add("KYD", new CurrencyData("Cayman Islands Dollar", "$", "ky", 0.8347));
            CurrencyDic.Add("CAD", new CurrencyData("Canada Dollar", "$", "ca", 0.9849));
            CurrencyDic.Add("KHR", new CurrencyData("Cambodia Riel", "៛", "kh", 4043.8));
            CurrencyDic.Add("BGN", new CurrencyData("Bulgaria Lev", "лв", "bg", 1.4719));
            CurrencyDic.Add("BND", new CurrencyData("Brunei Darussalam Dollar", "$", "bn", 1.2358));
            CurrencyDic.Add("BRL", new CurrencyData("Brazil Real", "R$", "br", 2.0357));
            CurrencyDic.Add("BWP", new CurrencyData("Botswana Pula", "P", "bw", 7.9626));
            CurrencyDic.Add("BAM", new CurrencyData("Bosnia and Herzegovina Marka", "KM", "ba", 1.4656));
            CurrencyDic.Add("BOB", new CurrencyData("Bolivia Boliviano", "$b", "bo", 7.1155));
            CurrencyDic.Add("BTC", new CurrencyData("Bitcoin", "XBT", "com", 589.99));
            CurrencyDic.Add("BMD", new CurrencyData("Bermuda Dollar", "$", "bm", 1.0));
            CurrencyDic.Add("BZD", new CurrencyData("Belize Dollar", "BZ$", "bz", 2.0199));
            CurrencyDic.Add("BYR", new CurrencyData("Belarus Ruble", "p.", "by", 8677.4));
            CurrencyDic.Add("BBD", new CurrencyData("Barbados Dollar", "$", "bb", 2.0248));
            CurrencyDic.Add("BSD", new CurrencyData("Bahamas Dollar", "$", "bs", 1.0117));
            CurrencyDic.Add("AZN", new CurrencyData("Azerbaijan New Manat", "ман", "az", 0.7855));
            CurrencyDic.Add("AUD", new CurrencyData("Australia Dollar", "$", "au cx cc hm ki nr nf tv", 0.9494));
            CurrencyDic.Add("AWG", new CurrencyData("Aruba Guilder", "ƒ", "aw", 1.7998));
            CurrencyDic.Add("ARS", new CurrencyData("Argentina Peso", "$", "ar", 4.9436));
            CurrencyDic.Add("ALL", new CurrencyData("Albania Lek", "Lek", "al", 106.51));
            CurrencyDic.Add("AFN", new CurrencyData("Afghanistan Afghani", "؋", "af", 51.95));
            // Only symbols unique to one entry are listed. Some keys, such as "CHF" and "INR", are
            // also codes, and a three-character input already resolves those through the code
            // check in getCurrencyCode.
            CurrencyUniqueSymbolDic = new Dictionary<string, string>();
            CurrencyUniqueSymbolDic.Add("$b", "BOB");
            CurrencyUniqueSymbolDic.Add("$U", "UYU");
            CurrencyUniqueSymbolDic.Add("¢", "GHC");
            CurrencyUniqueSymbolDic.Add("₭", "LAK");
            CurrencyUniqueSymbolDic.Add("₦", "NGN");
            CurrencyUniqueSymbolDic.Add("₮", "MNT");
            CurrencyUniqueSymbolDic.Add("€", "EUR");
            CurrencyUniqueSymbolDic.Add("฿", "THB");
            CurrencyUniqueSymbolDic.Add("₡", "CRC");
            CurrencyUniqueSymbolDic.Add("៛", "KHR");
            CurrencyUniqueSymbolDic.Add("؋", "AFN");
            CurrencyUniqueSymbolDic.Add("₴", "UAH");
            CurrencyUniqueSymbolDic.Add("₪", "ILS");
            CurrencyUniqueSymbolDic.Add("₫", "VND");
            CurrencyUniqueSymbolDic.Add("B/.", "PAB");
            CurrencyUniqueSymbolDic.Add("Bs", "VEF");
            CurrencyUniqueSymbolDic.Add("BZ$", "BZD");
            CurrencyUniqueSymbolDic.Add("C$", "NIO");
            CurrencyUniqueSymbolDic.Add("CHF", "CHF");
            CurrencyUniqueSymbolDic.Add("Ft", "HUF");
            CurrencyUniqueSymbolDic.Add("Gs", "PYG");
            CurrencyUniqueSymbolDic.Add("INR", "INR");
            CurrencyUniqueSymbolDic.Add("IRR", "IRR");
            CurrencyUniqueSymbolDic.Add("J$", "JMD");
            CurrencyUniqueSymbolDic.Add("Kč", "CZK");
            CurrencyUniqueSymbolDic.Add("KM", "BAM");
            CurrencyUniqueSymbolDic.Add("kn", "HRK");
            CurrencyUniqueSymbolDic.Add("L", "HNL");
            CurrencyUniqueSymbolDic.Add("lei", "RON");
            CurrencyUniqueSymbolDic.Add("Lek", "ALL");
            CurrencyUniqueSymbolDic.Add("Ls", "LVL");
            CurrencyUniqueSymbolDic.Add("Lt", "LTL");
            CurrencyUniqueSymbolDic.Add("MT", "MZN");
            CurrencyUniqueSymbolDic.Add("NT$", "TWD");
            CurrencyUniqueSymbolDic.Add("OMR", "OMR");
            CurrencyUniqueSymbolDic.Add("P", "BWP");
            CurrencyUniqueSymbolDic.Add("p.", "BYR");
            CurrencyUniqueSymbolDic.Add("Q", "GTQ");
            CurrencyUniqueSymbolDic.Add("QAR", "QAR");
            CurrencyUniqueSymbolDic.Add("R", "ZAR");
            CurrencyUniqueSymbolDic.Add("R$", "BRL");
            CurrencyUniqueSymbolDic.Add("RD$", "DOP");
            CurrencyUniqueSymbolDic.Add("RM", "MYR");
            CurrencyUniqueSymbolDic.Add("Rp", "IDR");
            CurrencyUniqueSymbolDic.Add("S", "SOS");
            CurrencyUniqueSymbolDic.Add("S/.", "PEN");
            CurrencyUniqueSymbolDic.Add("SAR", "SAR");
            CurrencyUniqueSymbolDic.Add("TRY", "TRY");
            CurrencyUniqueSymbolDic.Add("TT$", "TTD");
            CurrencyUniqueSymbolDic.Add("XBT", "BTC");
            CurrencyUniqueSymbolDic.Add("YER", "YER");
            CurrencyUniqueSymbolDic.Add("Z$", "ZWD");
            CurrencyUniqueSymbolDic.Add("zł", "PLN");
            CurrencyUniqueSymbolDic.Add("ден", "MKD");
            CurrencyUniqueSymbolDic.Add("Дин.", "RSD");
            CurrencyUniqueSymbolDic.Add("ман", "AZN");
            CurrencyUniqueSymbolDic.Add("руб", "RUB");

            // The setting is upper-cased before the check, so "eur" becomes "EUR". A null, empty
            // or unknown value leaves MainCurrencyCode unchanged.
            string mainCurr = GUICommandHandler.GetUserSetting(dbc, "mainCurrCode");
            if (mainCurr != null && mainCurr != "" && CurrencyDic.ContainsKey(mainCurr.ToUpper()))
                CurrencyHandler.MainCurrencyCode = mainCurr.ToUpper();

            // If no saved fxrates data loads, init stops here and the built-in rates stay.
            string strFxrates = "";
            if (!UsersData.loadData("fxrates", out strFxrates, "", ""))
                return;
            Dictionary<string, double> fxrates = null;
            try
            {
                // The saved text is read as a JSON object of code → number. Any parse failure is
                // swallowed, fxrates stays null, and the built-in rates remain.
                fxrates = CurrencyHandler.jsonSerializer.Deserialize<Dictionary<string, double>>(strFxrates);
            }
            catch { }
            if (fxrates == null)
                return;
            foreach (var fxrate in fxrates)
            {
                // Only codes already in the table are updated; unknown codes are ignored and no
                // currency is added. Keys must match exactly, so a saved "eur" would not update
                // "EUR".
                if (CurrencyDic.ContainsKey(fxrate.Key))
                    CurrencyDic[fxrate.Key].rate = fxrate.Value;
            }
        }

        /// <summary>
        /// Returns "" for null, empty or unrecognised input, never null, so callers can safely test
        /// Length.
        /// </summary>
        public static string getCurrencyCode(string symbolOrCode)
        {
            if (symbolOrCode == null || symbolOrCode.Length == 0)
                return "";
            // Three-character text is first tried as an upper-cased code, so "eur" → "EUR". If
            // that fails, the text falls through to the symbol map. This is how "XBT", which is
            // not a table key, resolves to "BTC".
            if (symbolOrCode.Length == 3)
            {
                string s = symbolOrCode.ToUpper();
                if (CurrencyDic.ContainsKey(s))
                    return s;
            }
            // The symbol lookup uses the text exactly as given, with no trimming and no case
            // change.
            if (CurrencyUniqueSymbolDic.ContainsKey(symbolOrCode))
                return CurrencyUniqueSymbolDic[symbolOrCode];
            return "";
        }

        /// <summary>
        /// Like getCurrencyCode, but when that finds nothing it also accepts the shared symbols "$"
        /// and "£", mapping them to USD and GBP. It returns "" when neither step matches.
        /// </summary>
        public static string getBestCurrencyCode(string symbolOrCode)
        {
            string ccode = getCurrencyCode(symbolOrCode);
            if (ccode.Length == 0)
            {
                // The text is trimmed only here, so " $ " → "USD". A padded unique symbol such as
                // " € " still gives "", because getCurrencyCode received the untrimmed text.
                switch ((symbolOrCode ?? "").Trim())
                {
                    case "$" :
                        return "USD";
                    case "£":
                        return "GBP";
                }
            }
            else
                return ccode;

            return "";
        }

        /// <summary>
        /// Returns ammount unchanged when the code is empty or not in the table, so an unknown
        /// currency passes through as if it were already the main currency. The code must match a
        /// key exactly, so "eur" counts as unknown.
        /// </summary>
        public static double ConvertToMainCurrency(double ammount, string currencycode, DataBaseCommands dbc = null)
        {
            if (currencycode == null || currencycode.Length == 0)
                return ammount;
            // This is the only method that initialises on demand. dbc is handed to init, which
            // reads the main-currency setting through it.
            if (CurrencyDic == null)
                init(dbc);
            if (!CurrencyDic.ContainsKey(currencycode))
                return ammount;
            // Multiplies by the main rate over the source rate. With main currency USD (1.0) and
            // EUR at 0.7495, 100 EUR → 100 × 1.0 / 0.7495 ≈ 133.42.
            return ammount * (CurrencyDic[MainCurrencyCode].rate / CurrencyDic[currencycode].rate);
        }

        /// <summary>
        /// Needs init to have run first, unlike ConvertToMainCurrency. Both codes must be exact
        /// keys, and a null code makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static double ConvertToCurrency(double srcAmount, string srcCurrencycode, string dstCurrencyCode)
        {
            // Unknown codes give double.NaN here rather than the unchanged amount, so callers must
            // check double.IsNaN.
            if (!CurrencyDic.ContainsKey(srcCurrencycode) || !CurrencyDic.ContainsKey(dstCurrencyCode))
                return double.NaN;
            // With the built-in rates, 10 GBP to EUR → 10 × 0.7495 / 0.6201 ≈ 12.09. When source
            // and destination are the same code, the amount comes back unchanged.
            return srcAmount * (CurrencyDic[dstCurrencyCode].rate / CurrencyDic[srcCurrencycode].rate);
        }
    }
}
