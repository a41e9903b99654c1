using System;
namespace CSWebDownloader
{
    public class HttpDownloadCompletedEventArgs : EventArgs
    {
        public long DownloadedSize { get; private set; }
        public long TotalSize { get; private set; }
        public Exception Error { get; private set; }
        public TimeSpan TotalTime { get; private set; }
        public HttpDownloadCompletedEventArgs(long downloadedSize, long totalSize, TimeSpan totalTime, Exception ex)
        {
            DownloadedSize = downloadedSize;
            TotalSize = totalSize;
            TotalTime = totalTime;
            Error = ex;
        }
    }
}
