/*
 * Holds three private flags for ignoring text, numbers and dates, each false by default.
 */
namespace Talremex.DataExtraction.WebDriver
{
    public class FindElementOptions
    {
        private bool ignoreText;
        private bool ignoreNumbers;
        private bool ignoreDates;
    }
}
