namespace Talremex.DataExtraction.Symbols
{
    /// <summary>
    /// Where a piece of extra information (TableExtraInfo.value) was found relative to its table.
    /// </summary>
    public enum TableExtraInfoPosition
    {
        Above,
        Below
    }
}
