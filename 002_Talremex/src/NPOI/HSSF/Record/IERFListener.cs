/*
 * Declares interfaces and plain data types for reading BIFF records. These are a source of record
 * ids and data sizes, a cell contract with row, column and format index, two listener contracts
 * that receive parsed records, and alignment and orientation enums. Sequential-layout structs
 * describe future-record headers, a row-and-column range and typed XML tokens. None of them has
 * behavior, so whatever fills them must follow the declared field order.
 */
using NPOI.Util;
using System;
using System.Text;

namespace NPOI.HSSF.Record
{
    using NPOI.Util;
    using System;

    /// <summary>
    /// Exposes the record id, the data size and an Available count as three separate int reads.
    /// </summary>
    public interface BiffHeaderInput
    {
        int ReadRecordSID();
        int ReadDataSize();
        int Available();
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    public interface CellValueRecordInterface
    {

        int Row { get; set; }

        int Column { get; set; }

        short XFIndex { get; set; }
    }
}

namespace NPOI.HSSF.Record
{
    using NPOI.HSSF.Util;
    using System;
    using System.Text;

    /// <summary>
    /// A field that reads itself from a RecordInputStream and writes itself into a byte array at an
    /// offset. Both methods return an int, and Size is read-only.
    /// </summary>
    [Obsolete("Not found in poi,is it useful?")]
    public interface CustomField : ICloneable
    {
        int FillField(RecordInputStream in1);
        void ToString(StringBuilder str);

        int SerializeField(int offset, byte[] data);

        int Size { get; }
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    /// <summary>
    /// Members carry explicit values, so converting to and from integers depends on them.
    /// </summary>
    public enum BOFRecordType
    {
        Workbook = 5,
        VBModule = 6,
        Worksheet = 16,
        Chart = 0x20,
        Excel4Macro = 0x40,
        WorkspaceFile = 0x100
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    /// <summary>
    /// Values start at 1, so default(HorizontalTextAlignment), which is 0, names no member.
    /// </summary>
    public enum HorizontalTextAlignment
    {
        Left = 1,
        Center = 2,
        Right = 3,
        Justify = 4,
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    public interface IMargin
    {
        double Margin { get; set; }
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    /// <summary>
    /// Starts at 0 with None, so default(TextOrientation) is None.
    /// </summary>
    public enum TextOrientation
    {
        None = 0,
        TopToBottom = 1,
        RotRight = 2,
        RotLeft = 3,
    }
}

namespace NPOI.HSSF.Record
{
    using System;

    /// <summary>
    /// Values start at 1, so a zero value names no member.
    /// </summary>
    public enum VerticalTextAlignment
    {
        Top = 1,
        Center = 2,
        Bottom = 3,
        Justify = 4,
    }
}

namespace NPOI.HSSF.EventModel
{
    using System;

    /// <summary>
    /// Unlike IHSSFListener, ProcessRecord returns a bool to its caller.
    /// </summary>
    public interface IERFListener
    {
        bool ProcessRecord(NPOI.HSSF.Record.Record rec);
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Fields are laid out in declaration order: two ushort values, then a reserved long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FrtHeader
    {
        public ushort rt;
        public ushort grbitFrt;
        public long reserved;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The same first two fields as FrtHeader, without the reserved long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FrtHeaderOld
    {
        public ushort rt;
        public ushort grbitFrt;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Puts a Ref8 range where FrtHeader has its reserved long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FrtRefHeader
    {
        public ushort rt;
        public ushort grbitFrt;
        public Ref8 ref8;
    }
}

namespace NPOI.HSSF
{
    using NPOI.HSSF.UserModel;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A range given as first and last row and first and last column, each an unsigned 16-bit value
    /// between 0 and 65535.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Ref8
    {
        public ushort rwFirst;
        public ushort rwLast;
        public ushort colFirst;
        public ushort colLast;
    }
}
namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// rgbBlob is an array field, so in managed memory the struct holds a reference to the array,
    /// not the bytes themselves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkBlob
    {
        public XmlTkHeader xtHeader;
        public uint cbBlob;
        public byte[] rgbBlob;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkBool
    {
        public XmlTkHeader xtHeader;
        public byte dValue;
        public byte unused;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkDWord
    {
        public XmlTkHeader xtHeader;
        public int dValue;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkDouble
    {
        public XmlTkHeader xtHeader;
        public int unused;
        public double dValue;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkEnd
    {
        public XmlTkHeader xtHeader;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Every other XmlTk struct begins with this header, either directly or through XmlTkDWord.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkHeader
    {
        public sbyte drType;
        public byte unused;
        public ushort xmlTkTag;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkString
    {
        public XmlTkHeader xtHeader;
        public uint cchValue;
        public char[] rgbValue;
    }
}

namespace NPOI.HSSF
{
    using System;

    /// <summary>
    /// Has no StructLayout attribute, but C# structs default to sequential layout anyway.
    /// </summary>
    internal struct XmlTkStyle
    {
        public XmlTkDWord chartStyle;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkTickMarkSkipFrt
    {
        public XmlTkDWord nInterval;
    }
}

namespace NPOI.HSSF
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XmlTkToken
    {
        public XmlTkHeader xtHeader;
        public ushort dValue;
    }
}
