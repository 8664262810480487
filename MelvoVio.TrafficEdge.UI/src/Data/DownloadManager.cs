namespace MelvoVio.TrafficEdge.UI.Data
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using MelvoVio.TrafficEdgeBusiness.Data;

	/// <summary>
	/// Download Manager Class that handles a file download over HTTP.</summary>
	/// <remarks>
	/// Initial Date: March 21, 2008.
	/// </remarks>
	public class DownloadManager : IDisposable
	{
		#region Private Variables
		private HttpWebRequest req;
		private HttpWebResponse res;
		private MemoryStream memoryStream;
		/// <summary>
		/// Starts as Finished so a new manager reads as idle until BeginRequest moves it to
		/// Connecting.
		/// </summary>
		private DownloadState downloadState = DownloadState.Finished;
		private DownloadStateChangeEventHandler downloadStateChange; // delegate

		private int contentLength;
		private int bytesReadTotal;
		private ErrorCode errorCode;
		private byte[] buffer;
		private short bufferLength;
		private short bytesReadMax;
		private object sharedLock = new object();
		#endregion

		#region Public Properties
		/// <summary>
		/// Download State Change Handler event (delegate) with locking.</summary>
		public event DownloadStateChangeEventHandler DownloadStateChange
		{
			// Synchronized accessors lock on this instance, not on sharedLock.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { downloadStateChange += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { downloadStateChange -= value; }
		}
		/// <summary>
		/// Determines whether the download manager is currently running.</summary>
		public bool IsRunning
		{
			// req is set by BeginRequest and cleared only by Abort, so this stays true through
			// reading until the download finishes, fails or is aborted.
			get { return req != null; }
		}
		/// <summary>
		/// Length of content downloaded.</summary>
		public int Length
		{
			get { return contentLength; }
		}
		/// <summary>
		/// Current number of bytes downloaded.</summary>
		public int Total
		{
			get { return bytesReadTotal; }
		}
		/// <summary>
		/// Returns last download manager error.</summary>
		public ErrorCode LastError
		{
			get { return errorCode; }
		}
		/// <summary>
		/// The memory stream associated with this download manager.</summary>
		public MemoryStream MemoryStream
		{
			set { memoryStream = value; }
			get { return memoryStream; }
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates a request and returns an asynchronous result.</summary>
		/// <param name="imageUri">Request Uri address.</param>
		/// <returns>Returns an asynchronous result.</returns>
		/// <remarks>
		/// Is also used to trigger download.</remarks>
		public IAsyncResult BeginRequest(Uri imageUri)
		{
			// Make sure another download isn't happening.
			this.Abort();

			// Get other info ready.
			contentLength = -1;
			// The buffer holds 10240 bytes, but the first read asks for only 1024; the read size
			// grows from there.
			bufferLength = 10240; // 10kb buffer
			bytesReadMax = 1024;
			bytesReadTotal = 0;

			// Prepare the HTTP request.
			lock (this.sharedLock)
			{
				this.req = (HttpWebRequest)WebRequest.Create(imageUri);
				this.req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; " +
					"SV1; Maxthon; .NET CLR 1.1.4322)";
				this.req.Referer = req.RequestUri.Scheme + "://" + req.RequestUri.Authority;
				this.req.KeepAlive = false; // helps to loosen memory on device
			}

			downloadState = DownloadState.Connecting;
			// Listeners run outside the lock. For Connecting they run on the calling thread; later
			// states arrive on the async callback thread.
			this.StateChangeNotifier(req.RequestUri.ToString());

			// Start the asynchronous request.
			lock (this.sharedLock)
			{
                // Check to see that request doesn't no longer exist.
                if (this.req == null)
                    return null;

				// Abort may run on another thread between the two locks; then null is returned and
				// no callback is queued.
				return req.BeginGetResponse(new AsyncCallback(CallBack_GetResponse), req);
			}
		}
		/// <summary>
		/// Stream Write Implementation used by download manager.</summary>
		/// <param name="result">Asynchronous data stream.</param> 
		private void CallBack_GetResponse(IAsyncResult result)
		{
			if (!result.IsCompleted)
			{ return; } 

			string contentLengthHeader = string.Empty;
			try
			{
				lock (this.sharedLock)
				{
					// Each callback carries its request. Once Abort has run (req is null) or a new request
					// has replaced it, the old request's callbacks stop here without touching res or the
					// streams.
					if (this.req != result.AsyncState)
						return;

					this.res = (HttpWebResponse)this.req.EndGetResponse(result);
					contentLengthHeader = this.res.Headers["Content-Length"];
				}
			}
			catch (ArgumentException) // thrown if request is not finished?
			{
				// Abort leaves errorCode alone, so listeners see the error code and the Error
				// state after resources are released.
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
			catch (SocketException)
			{
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
			catch (WebException) // thrown when cannot connect
			{
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
            catch (ObjectDisposedException)
            {
                // Returns without an error state or notification.
                return;
            }

			// Prepare to retrieve content found at URL.
			contentLength = -1;
			// A missing, empty or non-numeric header leaves contentLength at -1, and the memory
			// stream then grows as needed.
			if ((contentLengthHeader != null) && !contentLengthHeader.Length.Equals(0))
			{
				try
				{
					// The unchecked cast turns values above int.MaxValue negative. These fall back
					// to a growable stream because only positive lengths preallocate.
					contentLength = (int)Convert.ToUInt32(contentLengthHeader);
				}
				catch (FormatException)
				{} // ignore
			}
			downloadState = DownloadState.Connected;
			this.StateChangeNotifier(contentLength);

			// Finally we read contents asynchronously.
			lock (this.sharedLock)
			{
				if (this.req != result.AsyncState)
					return;

				// If we can get the content length, it is best to initialize
				// the memory stream to omit any unnessesary reallocation and copying.
				this.memoryStream = (contentLength > 0) ? new MemoryStream(contentLength) : new MemoryStream();
				this.buffer = new Byte[bufferLength];
			}
			this.BeginRead(result.AsyncState);
		}
		/// <summary>
		/// Response Stream Read Implementation.</summary>
		/// <param name="result">Asynchronous data stream.</param> 
		private void CallBack_ResponseStreamBeginRead(IAsyncResult result)
		{
			if (!result.IsCompleted)
			{ return; } 

			// A short is enough because a single read never asks for more than bufferLength
			// (10240).
			short bytesRead = 0;
			try
			{
				lock (this.sharedLock)
				{
					if (this.req != result.AsyncState)
						return;

					// Read the result.
					bytesRead = (short)this.res.GetResponseStream().EndRead(result);

					// Update progress.
					bytesReadTotal += bytesRead;
				}
			}
			catch (ArgumentException) // thrown if request is not finished?
			{
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
			catch (SocketException)
			{
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
			catch (WebException) // thrown when cannot connect
			{
				this.Abort();
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
				this.StateChangeNotifier(errorCode);
				return;
			}
            catch (ObjectDisposedException)
            {
                return;
            }

			// A zero-byte read marks the end of the stream. The final notification passes 0 as its
			// argument, or the error code when the file could not be written.
			downloadState = (bytesRead > 0) ? DownloadState.Receiving : 
				DownloadState.Finished;
			// The file is written before listeners are told Finished, so a listener can load it
			// through GetFileContents. It must also come before the Abort below, which closes and
			// clears memoryStream. A request replaced in the meantime writes nothing and stops.
			if(downloadState.Equals(DownloadState.Finished))
				lock (this.sharedLock)
				{
					if (this.req != result.AsyncState)
						return;
					this.SaveDataToFile();
				}
			this.StateChangeNotifier(downloadState.Equals(DownloadState.Error) ? (object)errorCode : bytesRead);

			lock (this.sharedLock)
			{
                if (this.req != result.AsyncState)
                    return;

				// Continue read if stream is incomplete.
				if (bytesRead <= 0)
				{ 
					this.Abort(); // causes garbage collection to be done sooner
					return;
				} 

				// Each read that fills the request adds 1024 bytes, up to the buffer size: 1024,
				// 2048 and so on reach 10240 after nine full reads. A short read keeps the current
				// size.
				if (bytesRead == bytesReadMax)
				{ // use small packets growing to stabilize for faster bandwidth
					bytesReadMax += 1024;
					if (bytesReadMax > bufferLength)
					{ bytesReadMax = bufferLength; } // max
				}

				// Write data read to memory stream.
				this.memoryStream.Write(buffer, 0, bytesRead);
			}

			// Begin read the next piece asynchronously
			this.BeginRead(result.AsyncState);
		}
		/// <summary>
		/// Begins the next read of the request's response.</summary>
		/// <remarks>
		/// The read is begun outside the lock: one that completes at once runs its callback on this
		/// thread, and the listeners it notifies may wait on a thread that waits for the lock.</remarks>
		private void BeginRead(object request)
		{
			Stream stream;
			byte[] readBuffer;
			lock (this.sharedLock)
			{
				if (this.req != request)
					return;
				stream = this.res.GetResponseStream();
				readBuffer = this.buffer;
			}
			try
			{
				stream.BeginRead(readBuffer, 0, bytesReadMax,
					new AsyncCallback(this.CallBack_ResponseStreamBeginRead), request);
			}
			catch (ObjectDisposedException)
			{
				// Aborted in the meantime.
			}
		}
		/// <summary>
		/// Aborts any requests and closes any referenced streams.</summary>
		public void Abort()
		{
			lock (this.sharedLock)
			{
				// stop request
				if (this.req != null)
				{
					this.req.Abort();
					this.req = null;
				}

				// stop response
				if (this.res != null)
				{
					// close stream
					if (this.res.GetResponseStream() != null)
					{
						this.res.GetResponseStream().Close();
					}
					this.res.Close();
					this.res = null;
				}

				// free buffer
				this.buffer = null;

				// close memory stream
				if (this.memoryStream != null)
				{
					this.memoryStream.Close();
					this.memoryStream = null;
				}
			}
		}
		/// <summary>
		/// Triggers state change event and invokes delegate for subscribers.</summary>
		/// <param name="args">Arguments to send subscribers.</param>
		private void StateChangeNotifier(object args)
		{
			if(downloadStateChange != null){ downloadStateChange(this.downloadState, args); }
		}
		#region Static Public Methods
		/// <summary>
		/// Saves image data to file (Cam.img) in root directory.</summary>
		private void SaveDataToFile()
		{
			FileStream fileStream = null;

			try
			{
				// Determine the file path.
				string absolutePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
					+ @"\Cam.img";

				// Convert to file stream.
				fileStream = new FileStream(absolutePath, FileMode.Create);

				// Write Memory Data in 10kb chunk.
				int bytesRead = 1;
				byte[] buffer = new byte[10240];

				// Rewind, because the write position sits at the end of the downloaded data.
				memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
				while ((bytesRead = memoryStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					fileStream.Write(buffer, 0, bytesRead);
				}
			}
			catch (Exception)
			{
				// Listeners are told Error rather than Finished.
				errorCode = ErrorCode.Exception;
				downloadState = DownloadState.Error;
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Flush();
					fileStream.Close();
				}
				GC.Collect();
			}
		}
		/// <summary>
		/// Gets the content of the file (Cam.img) on device.</summary>
		/// <remarks>
		/// Does not delete the file by default unless content is non-valid.</remarks>
		public static MemoryStream GetFileContents
		{
			get
			{
				FileStream fileStream = null;
				MemoryStream memoryStream = null;

				try
				{
					// Determine the file path.
					string absolutePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
						+ @"\Cam.img";

					// Make sure the file exists.
					if (!System.IO.File.Exists(absolutePath))
					{ return null; }
			
					// Convert file to memory stream.
					fileStream = new FileStream(absolutePath, FileMode.Open);
					// A zero-length file is deleted, and null is returned.
					if (fileStream.Length > 0)
					{
						memoryStream = new MemoryStream((int)fileStream.Length);

						int bytesRead = 1;
						byte[] buffer = new byte[10240];
						while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							memoryStream.Write(buffer, 0, bytesRead);
						}
					}
					else 
					{
						// The file was empty or a bad read happened. Remove the file.
						fileStream.Close();
						fileStream = null;
						System.IO.File.Delete(absolutePath);
					}
				}
				catch 
				{
					// A read that fails part way returns nothing rather than part of the file.
					memoryStream = null;
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Flush();
						fileStream.Close();
					}
					GC.Collect();
				}
				// Null is returned when the file is missing, empty or unreadable. Otherwise the
				// stream's position is at its end, so callers must seek to 0 before reading.
				return memoryStream;
			}
		}
		#endregion
		#endregion

		#region IDispose Implementation
		/// <summary>
		/// Protected Virtual Dispose method.</summary>
		/// <param name="disposing">True or false.</param> 
		protected virtual void Dispose(bool disposing)
		{
			// CAN ONLY BE CALLED BY A NON-FINALIZING METHOD
			if (disposing)
			{
                // Abort releases the request, response, buffer and memory stream, and stops the
                // callbacks of a download still running.
                this.Abort();
			}
		}
		/// <summary>
		/// Public dispose method.</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
