namespace CSWebDownloader
{
    /// <summary>
    /// The states of an HttpDownloadClient: Idle until the URL is checked, then Downloading,
    /// Pausing/Paused or Canceling/Canceled, and Completed.
    /// </summary>
    public enum HttpDownloadClientStatus
    {
        Idle = 0,
        Checked = 1,
        Downloading = 2,
        Pausing = 3,
        Paused = 4,
        Canceling = 5,
        Canceled = 6,
        Completed = 7
    }
}
