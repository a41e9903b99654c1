/*
 * Declares a void callback interface that takes a single HSSF Record.
 */
namespace NPOI.HSSF.EventUserModel
{
    using NPOI.HSSF.Record;
    using NPOI.HSSF.Record.Crypto;

    public interface IHSSFListener
    {
        void ProcessRecord(Record record);
    }
}
