using ICSharpCode.SharpZipLib.Core;

namespace ICSharpCode.SharpZipLib.Tar
{
    /// <summary>
    /// Defines a handler of <see cref="TarEntry"/> operation, reporting the operation in progress 
    /// during archive extraction/update.
    /// </summary>
    public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
