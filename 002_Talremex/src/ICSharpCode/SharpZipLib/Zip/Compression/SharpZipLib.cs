using System;
using System.Linq;
using System.IO;

#region ICSharpCode.SharpZipLib.Zip

namespace ICSharpCode.SharpZipLib.Zip.Compression
{
    /// <summary>
    /// Strategies for deflater
    /// </summary>
    public enum DeflateStrategy
    {
        /// <summary>
        /// The default strategy
        /// </summary>
        Default = 0,

        /// <summary>
        /// This strategy will only allow longer string repetitions.  It is
        /// useful for random data with a small character set.
        /// </summary>
        Filtered = 1,


        /// <summary>
        /// This strategy will not look for string repetitions at all.  It
        /// only encodes with Huffman trees (which means, that more common
        /// characters get a smaller encoding.
        /// </summary>
        HuffmanOnly = 2
    }
}
#endregion


#region ICSharpCode.SharpZipLib.Zip

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// The possible ways of using <see cref="UseZip64">Zip64</see> for writing
    /// </summary>
    public enum UseZip64
    {
        /// <summary>
        /// Zip64 will not be forced on entries during processing,
        /// An entry can have this overridden by using <see cref="ZipEntry.ForceZip64"></see>
        /// </summary>
        /// <remarks>This option has no effect when reading data, this can always be done</remarks>
        Off,
        /// <summary>
        /// Force a zip64 entry; if the output is not seekable, or already
        /// contains <see cref="ZipEntry"/>'s Zip64 will be enabled for all entries.
        /// if the output is seekable then only this entry will include Zip64 extensions.
        /// </summary>
        On,
        /// <summary>
        /// Use Zip64 only when proved necessary for an entry
        /// or when output already contains Zip64 extensions
        /// </summary>
        Dynamic
    }

    /// <summary>
    /// The kind of compression used for an entry in an archive
    /// </summary>
    public enum CompressionMethod
    {
        /// <summary>
        /// A direct copy of the file contents is held in the archive
        /// </summary>
        Stored = 0,

        /// <summary>
        /// Common Zip compression method using a sliding dictionary
        /// of up to 32KB and secondary compression from Huffman/Shannon-Fano trees
        /// </summary>
        Deflated = 8,


        /// <summary>
        /// An extension to deflate with a 64KB window.
        /// </summary>
        Deflate64 = 9,

        /// <summary>
        /// The Burrows-Wheeler transform is a reversible transform of sequences of bytes
        /// </summary>
        BZip2 = 12,
        /// <summary>
        /// WinZip special for AES encryption.
        /// </summary>
        WinZipAES = 99,
    }

    /// <summary>
    /// The strategy to apply when testing an archive.
    /// </summary>
    public enum TestStrategy
    {
        /// <summary>
        /// Find the first error only.
        /// </summary>
        FindFirstError,
        /// <summary>
        /// Find all possible test errors.
        /// </summary>
        FindAllErrors
    }

    /// <summary>
    /// The operation in progress reported by a <see cref="ZipTestResultHandler"/> during testing.
    /// </summary>
    public enum TestOperation
    {
        /// <summary>
        /// Setting up testing.
        /// </summary>
        Initialising,

        /// <summary>
        /// Testing an individual <see cref="ZipEntry"/> header
        /// </summary>
        EntryHeader,

        /// <summary>
        /// Testing an individual <see cref="ZipEntry"/> entry
        /// </summary>
        EntryData,

        /// <summary>
        /// Testing an individual <see cref="ZipEntry"/> has completed
        /// </summary>
        EntryComplete,

        /// <summary>
        /// Running miscellaneous tests
        /// </summary>
        MiscellaneousTests,

        /// <summary>
        /// Testing is complete
        /// </summary>
        Complete
    }

    /// <summary>
    /// Delegate invoked during <see cref="ZipFile.TestArchive(bool, TestStrategy, ZipTestResultHandler)">testing</see> if supplied indicating current progress and status.
    /// </summary>
    public delegate void ZipTestResultHandler(TestStatus status, string message);
}
#endregion

#region ICSharpCode.SharpZipLib.Zip

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>
    /// The ways in which zip files can be updated.
    /// </summary>
    public enum FileUpdateMode
    {
        /// <summary>
        /// Default way of updating zip files for systems and streaming is safe.
        /// </summary>
        Safe,

        /// <summary>
        /// Fastest way of updating zip files is to do it directly.
        /// </summary>
        Direct
    }

    /// <summary>
    /// Defines facilities for data storage when updating Zip Archives.
    /// </summary>
    public interface IArchiveStorage
    {
        /// <summary>
        /// Get the current <see cref="FileUpdateMode"/> for this storage.
        /// </summary>
        FileUpdateMode UpdateMode { get; }
        /// <summary>
        /// Get an output stream for the initial phase of an update where new data is written.
        /// </summary>
        /// <returns>Returns the <see cref="Stream"/> to be used for writing updates.</returns>
        Stream GetTemporaryOutput();

        /// <summary>
        /// Convert a temporary output stream to the final stream.
        /// </summary>
        /// <returns>Returns the final output stream to use.</returns>
        Stream ConvertTemporaryToFinal();

        /// <summary>
        /// Make a temporary copy of a <see cref="Stream"/>.
        /// </summary>
        /// <param name="stream">Returns a <see cref="Stream"/> that is a copy of the one passed.</param>
        /// <returns>Returns a temporary <see cref="Stream"/> copy.</returns>
        Stream MakeTemporaryCopy(Stream stream);

        /// <summary>
        /// Return a stream suitable for performing direct updates on the original source.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> to direct update for, if required.</param>
        /// <returns>Returns a stream to be used for direct updating by adding or replacing.</returns>
        Stream OpenForDirectUpdate(Stream stream);

        /// <summary>
        /// Disposes this instance a final time.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// Represents a source of data that can be resolved per entry.
    /// </summary>
    public interface IDynamicDataSource
    {
        /// <summary>
        /// Get a source based on an <see cref="ZipEntry"/>
        /// using the <see cref="ZipEntry"/> name provided.
        /// </summary>
        /// <param name="entry">The <see cref="ZipEntry"/> to base the source on.</param>
        /// <param name="name">The actual entry name.</param>
        /// <returns>Returns a <see cref="Stream"/> for data; or a null reference if
        /// there is no contents for the entry.</returns>
        Stream GetSource(ZipEntry entry, string name);
    }

    /// <summary>
    /// Represents a source of data that can be evaluated multiple times.
    /// </summary>
    public interface IStaticDataSource
    {
        /// <summary>
        /// Get the <see cref="Stream"/> representing the data source.
        /// </summary>
        /// <returns>The data source.  Must not be null.</returns>
        Stream GetSource();
    }

    /// <summary>
    /// Class for extracting the unknown tagged data within extra data.
    /// </summary>
    interface ITaggedDataFactory
    {
        /// <summary>
        /// Create a tagged data instance
        /// </summary>
        /// <param name="tag">Tag of data.</param>
        /// <param name="data">Data bytes.</param>
        /// <param name="offset">Offset within data.</param>
        /// <param name="count">Number of bytes of data.</param>
        ITaggedData Create(short tag, byte[] data, int offset, int count);
    }
}
#endregion
