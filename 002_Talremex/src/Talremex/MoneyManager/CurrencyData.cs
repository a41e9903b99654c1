namespace Talremex.MoneyManager
{
    /// <summary>
    /// One entry of CurrencyHandler's currency table: display name, symbol, the country TLDs
    /// that use it (space separated) and its rate in units per one USD.
    /// </summary>
    public class CurrencyData
    {
        public string name = "";
        public string symbol = "";
        public string tlds = "";
        public double rate { get; set; }

        public CurrencyData(string name, string symbol, string tlds, double rate)
        {
            this.name = name;
            this.symbol = symbol;
            this.tlds = tlds;
            this.rate = rate;
        }
    }
}
