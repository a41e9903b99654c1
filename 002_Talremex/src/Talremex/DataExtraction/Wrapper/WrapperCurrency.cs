using System;
using System.Collections.Generic;
using System.Globalization;
using Talremex.MoneyManager;

namespace Talremex.DataExtraction.Wrapper
{
    /// <summary>
    /// Recognises a text that is only a currency, written as a symbol ("$", "€", "₪") or as an
    /// ISO code ("USD", "eur"). currencyCode holds the ISO code when one can be told.
    /// </summary>
    public class WrapperCurrency
    {
        public bool isCurrency;
        public string currencyCode = "";

        /// <summary>
        /// Symbol or ISO code to ISO code, from every region the framework knows. A symbol shared
        /// by several currencies ("$", "kr") keeps the first code met, and CurrencyHandler's
        /// choice wins when its tables are loaded.
        /// </summary>
        private static Dictionary<string, string> knownSymbols = null;
        private static readonly object knownSymbolsLock = new object();

        public WrapperCurrency()
        {
        }

        public WrapperCurrency(string str)
        {
            if (str == null)
                return;
            string s = str.Trim();
            isCurrency = isCurrencySymbol(s);
            if (isCurrency)
                currencyCode = getCode(s);
        }

        public static bool isCurrencySymbol(string str)
        {
            if (str == null)
                return false;
            string s = str.Trim();
            if (s.Length == 0)
                return false;
            return getCode(s) != "";
        }

        private static string getCode(string s)
        {
            if (CurrencyHandler.CurrencyDic != null && CurrencyHandler.CurrencyUniqueSymbolDic != null)
            {
                string code = CurrencyHandler.getBestCurrencyCode(s);
                if (code != "")
                    return code;
            }
            Dictionary<string, string> symbols = getKnownSymbols();
            string found;
            if (symbols.TryGetValue(s, out found))
                return found;
            if (s.Length == 3 && symbols.TryGetValue(s.ToUpperInvariant(), out found))
                return found;
            return "";
        }

        private static Dictionary<string, string> getKnownSymbols()
        {
            lock (knownSymbolsLock)
            {
                if (knownSymbols != null)
                    return knownSymbols;
                Dictionary<string, string> symbols = new Dictionary<string, string>();
                foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    try
                    {
                        RegionInfo ri = new RegionInfo(ci.Name);
                        string iso = ri.ISOCurrencySymbol;
                        if (string.IsNullOrEmpty(iso))
                            continue;
                        if (!symbols.ContainsKey(iso))
                            symbols[iso] = iso;
                        string sym = ri.CurrencySymbol;
                        if (!string.IsNullOrEmpty(sym) && !symbols.ContainsKey(sym))
                            symbols[sym] = iso;
                    }
                    catch (ArgumentException)
                    {
                        // A culture without a region is skipped.
                    }
                }
                knownSymbols = symbols;
                return knownSymbols;
            }
        }
    }
}
