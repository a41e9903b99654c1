/*
 * Classifies a cell's text as Empty, Date, Number, Currency or Text, parsing the full text first
 * and falling back to the first text for dates and numbers. Along the way it stores the parsed
 * date, number, currency or trimmed text in the cell's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using mshtml;
using Talremex.DataExtraction.Web;

namespace Talremex.DataExtraction.Wrapper
{
    //Wrapper for a HTML table cell
    public partial class WrapperTableCell
    {
        private ContentType getContentType(string _firstText, string _fullText = "")
        {
            if (_firstText == null) return ContentType.Empty;
            _firstText = _firstText.Trim();
            // A full text of just "-" makes the cell empty even when the first text is not.
            if (_firstText.Length == 0 || _fullText.Trim() == "-")
            {
                return ContentType.Empty;
            }
            //check for date before number in case of partial match
            WrapperDate tmp = new WrapperDate(_fullText.Length > 0 ? _fullText : _firstText);
            if (tmp.isDate == false && _fullText.Length > 0)
            {
                tmp = new WrapperDate(_firstText);
            }
            if(tmp.isDate)
            {
                wdate = tmp;
                // Only a date with a defined year and an 8-character first text returns here;
                // other dates give way to a number reading.
                if(wdate.isYearUndefined() == false && _firstText.Length == 8)
                {
                   return ContentType.Date;
                }
            }       

            //check for a number
            if (_fullText.Length > 0)
            {
                wnumber = new WrapperNumber(_fullText);
                // The first text is parsed again only when it differs from the full text.
                if (wnumber.isNumber == false && _fullText != _firstText)
                {
                    wnumber = new WrapperNumber(_firstText);
                }
            }
            else
            {
                wnumber = new WrapperNumber(_firstText);
            }
            if(wnumber.isNumber)
            {
                // A currency found inside the number is kept, but the result stays Number.
                if(wnumber.currencyText != "") //has been found
                {
                    wcurrency = new WrapperCurrency(wnumber.currencyText); 
                }

                return ContentType.Number;
            }
            if(tmp.isDate)
            {
                return ContentType.Date;
            }
            //check for currency
            wcurrency = new WrapperCurrency(_firstText);
            if (wcurrency.isCurrency)
            {
                return ContentType.Currency;
            }
         

            // The stored text is the trimmed first text.
            text = _firstText;
            return ContentType.Text;
        }
    }
}
