using System;
using System.Management;
using System.Windows.Forms;
using NPOI.HSSF;
using NPOI.HSSF.Record;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using NPOI.SS.Formula;
using NPOI.DDF;
using NPOI.WriteProtect;
using NPOI.SS.Formula.Functions;
using NPOI.OpenXmlFormats;
using NPOI.SS.Formula.Constant;
using NPOI.Util;
using NPOI.POIFS.FileSystem;
using NPOI.SS.Formula.PTG;
using NPOI.HSSF.Model;
using NPOI.HSSF.EventModel;
using NPOI.HSSF.Record.Chart;
using NPOI.HSSF.Record.PivotTable;
using NPOI.HSSF.Record.Common;
using NPOI.SS.Formula.Eval;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.HSSF.EventUserModel;

using NPOI.Util.Collections;
using NPOI.POIFS.Properties;
using NPOI.HSSF.Record.AutoFilter;

namespace NPOI.HSSF.Record.Aggregates
{
    public interface RecordVisitor
    {
        void VisitRecord(Record r);
    }
}

namespace NPOI.DDF
{
    public interface EscherSerializationListener
    {
        void BeforeRecordSerialize(int offset, short recordId, EscherRecord record);

        void AfterRecordSerialize(int offset, short recordId, int size, EscherRecord record);
    }

    public interface IEscherRecordFactory
    {
        EscherRecord CreateRecord(byte[] data, int offset);
    }
}

namespace NPOI.HSSF.Record.AutoFilter
{
    /// <summary>
    /// Defines the various styles of autofilters that exist within the spreadsheet.
    ///  (i.e. Top10 filter, NonBlanks filter, etc..
    /// </summary>
    public enum DOPERType : byte
    {
        /// <summary>
        /// None of the other different types of filters described by DOPER occur
        /// </summary>
        FilterCondition = 0,
        /// <summary>
        /// The number is saved as a RK number
        /// </summary>
        RKNumber = 2,
        /// <summary>
        /// The number is saved as an IEEE floating-point
        /// </summary>
        IEEENumber = 4,
        /// <summary>
        /// The number is saved as a string 
        /// </summary>
        String = 6,
        /// <summary>
        /// The data is a boolean or an error, determined by _bVal
        /// </summary>
        BooleanOrErrors = 8,
        /// <summary>
        /// the colum should be 'non blanks'
        /// </summary>
        MatchAllBlanks = 12,
        /// <summary>
        /// The column should be 'blanks'
        /// </summary>
        MatchNoneBlank = 14,
    }
}
