using System;
namespace CSWebDownloader
{
    public class HttpDownloadProgressChangedEventArgs : EventArgs
    {
        public long ReceivedSize { get; private set; }
        public long TotalSize { get; private set; }
        public int DownloadSpeed { get; private set; }
        public HttpDownloadProgressChangedEventArgs(long receivedSize, long totalSize, int downloadSpeed)
        {
            ReceivedSize = receivedSize;
            TotalSize = totalSize;
            DownloadSpeed = downloadSpeed;
        }
    }
}
