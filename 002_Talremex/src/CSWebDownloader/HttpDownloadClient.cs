using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace CSWebDownloader
{
	/// <summary>
	/// Defines the Http downloader. It supports concurrent download.
	/// </summary>
	public class HttpDownloadClient
	{
		/// <summary>
		/// Occurs when the downloaded size changed. 
		/// </summary>
		public event EventHandler<HttpDownloadProgressChangedEventArgs> DownloadProgressChanged;

		/// <summary>
		/// Occurs when the download completed.
		/// </summary>
		public event EventHandler<HttpDownloadCompletedEventArgs> DownloadCompleted;

		/// <summary>
		/// Occurs when the status changed.
		/// </summary>
		public event EventHandler StatusChanged;

		/// <summary>
		/// Holds only the finished download runs; TotalUsedTime adds the current run while the
		/// status is Downloading.
		/// </summary>
		private TimeSpan usedTime;

		private DateTime lastStartTime;

		private DateTime lastNotificationTime;

		private long lastNotificationDownloadedSize;

		/// <summary>
		/// Static, so file creation and cache flushes are serialized across every instance, not
		/// just this one.
		/// </summary>
		private static object locker = new object();

		#region Initialize

		/// <summary>
		/// Initialize an instance of HttpDownloadClient
		/// </summary>
		/// <param name="url">the URL of file which to be downloaded. </param>
		public HttpDownloadClient(string url)
			: this(url, 0)
		{
		}

		/// <summary>
		/// Initialize an instance of HttpDownloadClient
		/// </summary>
		/// <param name="url">the URL of file which to be downloaded. </param>
		/// <param name="startPoint">the start point. </param>
		public HttpDownloadClient(string url, int startPoint)
			: this(url, startPoint, int.MaxValue)
		{
		}

		/// <summary>
		/// Initialize an instance of HttpDownloadClient
		/// </summary>
		/// <param name="url">the URL of file which to be downloaded. </param>
		/// <param name="startPoint">the start point. </param>
		/// <param name="endPoint">te end point. </param>
		public HttpDownloadClient(string url, int startPoint, int endPoint)
			: this(url, startPoint, endPoint, 1024, 1024 * 1024, 64)
		{
		}

		/// <summary>
		/// Initialize an instance of HttpDownloadClient
		/// </summary>
		/// <param name="url">the URL of file which to be downloaded.</param>
		/// <param name="startPoint">the start point.</param>
		/// <param name="endPoint">the end point.</param>
		/// <param name="bufferSize">the size of buffer when downloading the file.</param>
		/// <param name="cacheSize">the size of cache to flush to hard disk.</param>
		/// <param name="bufferCountPerNotification">the count of cache every between notifications.</param>
		public HttpDownloadClient(string url, int startPoint, int endPoint, int bufferSize, int cacheSize, int bufferCountPerNotification)
		{
			// EndPoint int.MaxValue means an open range to the end of the file; any other EndPoint
			// is an inclusive byte offset.
			if (startPoint < 0)
			{
				throw new ArgumentOutOfRangeException("StartPoint cannot be less then 0. ");
			}

			if (endPoint < startPoint)
			{
				throw new ArgumentOutOfRangeException("EndPoint cannot be less then StartPoint ");
			}

			if (bufferSize < 0)
			{
				throw new ArgumentOutOfRangeException("BufferSize cannot be less then 0. ");
			}

			if (cacheSize < bufferSize)
			{
				throw new ArgumentOutOfRangeException("MaxCacheSize cannot be less then BufferSize ");
			}

			if (bufferCountPerNotification <= 0)
			{
				throw new ArgumentOutOfRangeException("BufferCountPerNotification cannot be less then 0. ");
			}

			StartPoint = startPoint;
			EndPoint = endPoint;
			BufferSize = bufferSize;
			MaxCacheSize = cacheSize;
			BufferCountPerNotification = bufferCountPerNotification;
			// Relative URLs are rejected here by UriKind.Absolute.
			Url = new Uri(url, UriKind.Absolute);
			status = HttpDownloadClientStatus.Idle;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the used time of downloading. 
		/// </summary>
		public TimeSpan TotalUsedTime
		{
			get
			{
				if (this.Status == HttpDownloadClientStatus.Downloading)
				{
					return usedTime.Add(DateTime.Now - lastStartTime);
				}
				else
				{
					return usedTime;
				}
			}
		}

		/// <summary>
		/// Gets the count of buffer per notification.
		/// </summary>
		public int BufferCountPerNotification { get; private set; }

		/// <summary>
		/// Gets the URL to download.
		/// </summary>
		public Uri Url { get; private set; }

		/// <summary>
		/// Gets whether the Url supports range. 
		/// </summary>
		public bool IsRangeSupported { get; private set; }

		/// <summary>
		/// Gets or sets the path to save the downloaded file. 
		/// </summary>
		public string DownloadPath { get; set; }

		/// <summary>
		/// Gets the start point of download.
		/// </summary>
		public int StartPoint { get; private set; }

		/// <summary>
		/// Gets the end point of download.
		/// </summary>
		public int EndPoint { get; private set; }

		/// <summary>
		/// Gets the size of buffer to download file.
		/// </summary>
		public int BufferSize { get; private set; }

		/// <summary>
		/// Gets the size of cache to flush to hard disk.
		/// </summary>
		public int MaxCacheSize { get; private set; }

		/// <summary>
		/// Gets the total size of file. 
		/// </summary>
		public long TotalSize { get; private set; }

		/// <summary>
		/// Gets the the downloaded size.
		/// </summary>
		public long DownloadedSize { get; private set; }

		private HttpDownloadClientStatus status;

		/// <summary>
		/// Gets the status of the downloader.
		/// </summary>
		public HttpDownloadClientStatus Status
		{
			get
			{
				return status;
			}

			private set
			{
				// StatusChanged fires only on a real transition, on whichever thread sets it,
				// often the background download thread.
				if (status != value)
				{
					status = value;
					OnStatusChanged(EventArgs.Empty);
				}
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Checks the URL and gets total size. Set the status to Ready if success.
		/// </summary>
		/// <param name="fileName">Out the file name.</param>
		public void CheckUrl(out string fileName)
		{
			fileName = string.Empty;

			// Only Idle clients can be checked, and success moves to Checked, so a client is
			// checked at most once.
			if (this.status != HttpDownloadClientStatus.Idle)
			{
				throw new ApplicationException("The file could be checked only in Idle status.");
			}

			HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
			httpWebRequest.Credentials = CredentialCache.DefaultCredentials;

			using (WebResponse webResponse = httpWebRequest.GetResponse())
			{
				foreach (string key in webResponse.Headers.AllKeys)
				{
					// The mere presence of this header sets IsRangeSupported; its value is not
					// read.
					if (key.Equals("Accept-Ranges", StringComparison.OrdinalIgnoreCase))
					{
						this.IsRangeSupported = true;
					}

					if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
					{
						string content = webResponse.Headers[key];

						// Content-Disposition:attachment;   filename="01.mp4"
						string findPattern = ".[^;]*;\\s+filename=\"(?<file>.*)\"";

						Regex regex = new Regex(findPattern);
						Match match = regex.Match(content);

						if (match.Success)
						{
							fileName = match.Groups["file"].Value;
						}
					}
				}

				// ContentLength is -1 when the server sends no length, so an unknown size also
				// throws here.
				this.TotalSize = webResponse.ContentLength;
				if (this.TotalSize <= 0)
				{
					throw new ApplicationException("The file to download does not exist!");
				}

				// Without range support only the whole file can be fetched, so any requested slice
				// is dropped.
				if (!this.IsRangeSupported)
				{
					this.StartPoint = 0;
					this.EndPoint = int.MaxValue;
				}
			}

			// A second ranged request makes TotalSize the slice length, e.g. StartPoint 1000 and
			// EndPoint 1999 give 1000 bytes.
			if (this.IsRangeSupported)
			{
				if (this.StartPoint != 0 || this.EndPoint != int.MaxValue)
				{
					httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(Url);

					if (this.EndPoint != int.MaxValue)
					{
						httpWebRequest.AddRange(this.StartPoint, this.EndPoint);
					}
					else
					{
						httpWebRequest.AddRange(this.StartPoint);
					}

					using (WebResponse webResponse = httpWebRequest.GetResponse())
					{
						this.TotalSize = webResponse.ContentLength;
					}
				}
			}

			this.Status = HttpDownloadClientStatus.Checked;
		}

		/// <summary>
		/// Starts download the file. Only when the downloader is ready, then it can be started; 
		/// </summary>
		public void Start()
		{
			// Preallocates DownloadPath to TotalSize so each flush can write at its own offset.
			CheckFileOrCreateFile();

			if (this.Status != HttpDownloadClientStatus.Checked)
			{
				throw new ApplicationException("Only Checked downloader can be started. ");
			}

			BeginDownload();
		}

		/// <summary>
		/// Pauses the download.
		/// </summary>
		public void Pause()
		{
			if (this.Status != HttpDownloadClientStatus.Downloading)
			{
				throw new ApplicationException("Only downloading client can be paused.");
			}

			// Only a request; the download thread sees it after its next Read, flushes the cache,
			// then sets Paused.
			this.Status = HttpDownloadClientStatus.Pausing;
		}

		/// <summary>
		/// Resumes the download.
		/// </summary>
		public void Resume()
		{
			if (this.Status != HttpDownloadClientStatus.Paused)
			{
				throw new ApplicationException("Only paused client can be resumed.");
			}

			// A new thread requests from StartPoint + DownloadedSize, so bytes already flushed are
			// not fetched again.
			BeginDownload();
		}

		/// <summary>
		/// Cancel the downloading. 
		/// </summary>
		public void Cancel()
		{
			if (this.Status != HttpDownloadClientStatus.Paused && this.Status != HttpDownloadClientStatus.Downloading)
			{
				throw new ApplicationException("Only a downloading or paused client can be canceled.");
			}

			// Like Pause, only flags the thread, which sets Canceled and raises DownloadCompleted.
			this.Status = HttpDownloadClientStatus.Canceling;
		}

		private void BeginDownload()
		{
			ThreadStart threadStart = Download;
			Thread thread = new Thread(threadStart);
			// Background, so an unfinished download does not keep the process alive.
			thread.IsBackground = true;
			thread.Start();
		}

		private void Download()
		{
			HttpWebRequest httpWebRequest = null;
			HttpWebResponse httpWebReponse = null;
			Stream remoteStream = null;
			MemoryStream downloadCache = null;
			// Set before the status change so TotalUsedTime never measures from an earlier run's
			// start.
			this.lastStartTime = DateTime.Now;

			this.Status = HttpDownloadClientStatus.Downloading;

			try
			{
				httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
				httpWebRequest.Method = "GET";
				httpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;

				if (this.EndPoint != int.MaxValue)
				{
					// E.g. StartPoint 0 after one 1 MiB flush gives Range bytes=1048576-EndPoint.
					httpWebRequest.AddRange(this.StartPoint + this.DownloadedSize, this.EndPoint);
				}
				else
				{
					httpWebRequest.AddRange(this.StartPoint + this.DownloadedSize);
				}

				httpWebReponse = (HttpWebResponse)httpWebRequest.GetResponse();
				remoteStream = httpWebReponse.GetResponseStream();

				// Capacity equals MaxCacheSize; the flush check keeps the cache from growing past
				// it.
				downloadCache = new MemoryStream(this.MaxCacheSize);

				byte[] bytes = new byte[this.BufferSize];
				int bytesSize = 0;
				int cachedSize = 0;
				int notificationCounter = 0;

				while (true)
				{
					bytesSize = remoteStream.Read(bytes, 0, bytes.Length);

					// DownloadedSize counts only flushed bytes. On pause or cancel the bytes just
					// read are dropped before being cached, and a resume fetches them again.
					if (this.Status != HttpDownloadClientStatus.Downloading	// User paused or canceled download.
						|| bytesSize == 0	// Downloading completed.
						|| this.MaxCacheSize < cachedSize + bytesSize)	// Cache is full. Flush to hard disk.
					{
						try
						{
							WriteCacheToFile(downloadCache, cachedSize);
							// Advanced after the write because WriteCacheToFile uses
							// DownloadedSize as the file offset.
							this.DownloadedSize += cachedSize;

							// Downloading completed.
							if (this.Status != HttpDownloadClientStatus.Downloading || bytesSize == 0)
							{
								break;
							}

							// The cache is reused from position 0; cachedSize, not the stream
							// length, marks the valid bytes.
							downloadCache.Seek(0, SeekOrigin.Begin);
							cachedSize = 0;
						}
						catch (Exception ex)
						{
							// A flush failure is reported through DownloadCompleted with the
							// exception, since no caller is on this thread to catch it.
							OnDownloadCompleted(new HttpDownloadCompletedEventArgs(this.DownloadedSize, this.TotalSize, TotalUsedTime, ex));
							return;
						}
					}

					// When the cache was full, the bytes just read are written after the flush, so
					// none are lost.
					downloadCache.Write(bytes, 0, bytesSize);
					cachedSize += bytesSize;
					notificationCounter++;

					// With the defaults, a notification comes every 64 reads of 1024 bytes, about
					// 64 KiB.
					if (notificationCounter == this.BufferCountPerNotification)
					{
						InternalDownloadProgressChanged(cachedSize);
						notificationCounter = 0;
					}
				}

				// The run's time is folded into usedTime once, before the status leaves
				// Downloading.
				usedTime = usedTime.Add(DateTime.Now - lastStartTime);
				if (this.Status == HttpDownloadClientStatus.Pausing)
				{
					this.Status = HttpDownloadClientStatus.Paused;
				}
				else if (this.Status == HttpDownloadClientStatus.Canceling)
				{
					this.Status = HttpDownloadClientStatus.Canceled;
					Exception e = new Exception("Downloading is canceled by user's request. ");
					OnDownloadCompleted(new HttpDownloadCompletedEventArgs(this.DownloadedSize, this.TotalSize, TotalUsedTime, e));
				}
				else
				{
					this.Status = HttpDownloadClientStatus.Completed;
					OnDownloadCompleted(new HttpDownloadCompletedEventArgs(this.DownloadedSize, this.TotalSize, TotalUsedTime, null));
				}
			}
			finally
			{
				if (remoteStream != null)
					remoteStream.Close();

				if (httpWebReponse != null)
					httpWebReponse.Close();

				if (downloadCache != null)
					downloadCache.Close();
			}
		}

		/// <summary>
		/// If the file exists, check whether the file exists and matches. Otherwise, create a new file.
		/// </summary>
		private void CheckFileOrCreateFile()
		{
			lock (locker)
			{
				FileInfo fileInfo = new FileInfo(DownloadPath);
				if (fileInfo.Exists)
				{
					// An existing file is reused only when its length equals TotalSize, letting a
					// resumed download write into it.
					if (fileInfo.Length != this.TotalSize)
					{
						throw new ApplicationException("The download path already has a file which does not match the file to download. ");
					}
					return;
				}
				if (this.TotalSize == 0)
				{
					throw new ApplicationException("The file to download does not exist!");
				}
				// Zero-filled in 4096-byte blocks; e.g. 10000 bytes are written as 4096, 4096 and
				// 1808.
				using (FileStream stream = File.Create(DownloadPath))
				{
					long DownloadedSize = 0;
					byte[] bytes = new byte[4096];

					while (DownloadedSize < this.TotalSize)
					{
						int size = (TotalSize - DownloadedSize) < 4096 ?
							(int)(TotalSize - DownloadedSize) : 4096;

						stream.Write(bytes, 0, size);
						DownloadedSize += size;
					}
				}
			}
		}

		/// <summary>
		/// Writes the cache to file.
		/// </summary>
		/// <param name="downloadCache">Downloaded cache.</param>
		/// <param name="cachedSize">Size of the cache.</param>
		private void WriteCacheToFile(MemoryStream downloadCache, int cachedSize)
		{
			lock (locker)
			{
				using (FileStream fileStream = new FileStream(DownloadPath, FileMode.Open))
				{
					byte[] bytes = new byte[cachedSize];
					downloadCache.Seek(0, SeekOrigin.Begin);
					downloadCache.Read(bytes, 0, cachedSize);

					// Offset is StartPoint + DownloadedSize, e.g. 500 + 2048 writes at byte 2548.
					fileStream.Seek(this.DownloadedSize + this.StartPoint, SeekOrigin.Begin);
					fileStream.Write(bytes, 0, cachedSize);
				}
			}
		}
		#endregion

		#region EventHandlers

		/// <summary>
		/// Raises the DownloadCompleted event.
		/// </summary>
		/// <param name="e">The <see cref="CSWebDownloader.HttpDownloadCompletedEventArgs"/> instance containing the event data.</param>
		protected virtual void OnDownloadCompleted(HttpDownloadCompletedEventArgs e)
		{
			// Handlers run on the download thread; UI handlers must marshal to their own thread.
			if (this.DownloadCompleted != null)
			{
				this.DownloadCompleted(this, e);
			}
		}

		private void InternalDownloadProgressChanged(int cachedSize)
		{
			int speed = 0;
			DateTime now = DateTime.Now;
			TimeSpan span = now - lastNotificationTime;

			// Speed stays 0 when the previous notification is 60 s or more old, as on the first
			// one. E.g. 65536 bytes in 0.5 s gives 131072 B/s.
			if (span.TotalSeconds < 60)
			{
				speed = (int)Math.Floor((this.DownloadedSize + cachedSize - lastNotificationDownloadedSize) / span.TotalSeconds);
			}

			lastNotificationTime = now;
			lastNotificationDownloadedSize = this.DownloadedSize + cachedSize;

			OnDownloadProgressChanged(new HttpDownloadProgressChangedEventArgs(this.DownloadedSize + cachedSize, this.TotalSize, speed));
		}

		/// <summary>
		/// Raises the DownloadProgressChanged event.
		/// </summary>
		/// <param name="e">The <see cref="CSWebDownloader.HttpDownloadProgressChangedEventArgs"/> instance containing the event data.</param>
		protected virtual void OnDownloadProgressChanged(HttpDownloadProgressChangedEventArgs e)
		{
			if (this.DownloadProgressChanged != null)
			{
				this.DownloadProgressChanged(this, e);
			}
		}

		/// <summary>
		/// Raises the StatusChanged event.
		/// </summary>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		protected virtual void OnStatusChanged(EventArgs e)
		{
			if (this.StatusChanged != null)
			{
				this.StatusChanged(this, e);
			}
		}

		#endregion
	}
}
