using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Daybreak.Core;
using Dawn.Models;

namespace Dawn
{
	/// <summary>
	/// A basic file downloader.
	/// </summary>
	public class FileDownloader
	{
		public event EventHandler<FileDownloaderProgressChangedEventArgs> FileDownloadProgressChanged;

		private const int DownloadTimeout = 30000; // 30s
		private const int MaxTries = 3;
		private const int InitialBackoff = 5000; // 5s

		public class FileDownloaderProgressChangedEventArgs : EventArgs
		{
            public long DownloadedBytes { get; private set; }

            public FileDownloaderProgressChangedEventArgs(long downloadedBytes)
            {
                DownloadedBytes = downloadedBytes;
            }
        }

		public class RequestState
		{
			public BinaryWriter OutFile;
			public CancellationToken CancelToken;
			public long? FileSize;
			public long TotalRead;
			public DateTime StartRequestTime;
			public DateTime? StartTransferTime;
			public DateTime EndTime;
			public int Tries;

			public bool Success;

			public RequestState(string filePath, CancellationToken token)
			{
				OutFile = new BinaryWriter(File.Open(filePath, FileMode.CreateNew));
				CancelToken = token;
				TotalRead = 0;
				Tries = 0;
				Success = false;
			}
		}

		private class AttemptState
		{
			public const int BufferSize = 64 * 1024; // 64KB

			public readonly int TryNumber;
			public readonly byte[] BufferRead;

			/// <summary>
			/// The request for this attempt.
			/// </summary>
			public WebRequest Request;

			/// <summary>
			/// The stream that this request is reading from.
			/// </summary>
			public Stream ResponseStream;

			/// <summary>
			/// If this attempt has been cancelled because it timed out.
			/// </summary>
			public bool IsCancelled;

			/// <summary>
			/// The overall request state.
			/// </summary>
			public readonly RequestState State;

			/// <summary>
			/// Has been signalled once this attempt has finished.
			/// </summary>
			public readonly ManualResetEvent AllDone;

			public AttemptState(RequestState state)
			{
				State = state;
				TryNumber = state.Tries;
				BufferRead = new byte[BufferSize];
				AllDone = new ManualResetEvent(false);
				IsCancelled = false;
			}
		}

		/// <summary>
		/// Downloads a package from the content CDN.
		/// </summary>
		public bool DownloadFile(DawnSession session, Downloadable downloadable, CancellationToken token)
		{
			var filePath = session.GetDownloadLocation(downloadable);

			Lumberjack.Log(Lumberjack.Severity.Debug, $"Downloading '{downloadable.CanonicalName}'.");

			var state = new RequestState(filePath, token)
			{
				StartRequestTime = DateTime.Now
			};
			try
			{
				do
				{
					if (state.Tries > 0)
					{
						Lumberjack.Log(Lumberjack.Severity.Debug, $"Retrying download for '{downloadable.CanonicalName}'.");
						Task.Delay(InitialBackoff * state.Tries).Wait();
					}

					++state.Tries;

					var attemptState = new AttemptState(state);

					var request = (HttpWebRequest)WebRequest.Create(downloadable.Uri);
					attemptState.Request = request;
					request.AddRange(state.TotalRead);

					request.UserAgent = Constants.UserAgent;

					ThreadPool.RegisterWaitForSingleObject(
						request.BeginGetResponse(HTTPResponseCallback, attemptState).AsyncWaitHandle,
						TimeoutCallback, attemptState, DownloadTimeout, true);

					attemptState.AllDone.WaitOne();

					Lumberjack.Log(Lumberjack.Severity.Spam, $"Downloaded {state.TotalRead} bytes out of {downloadable.FileSize}");
				}
				while ((!state.FileSize.HasValue || state.TotalRead < state.FileSize) && state.Tries < MaxTries && !token.IsCancellationRequested);
			}
			finally
			{
				state.OutFile.Close();
			}

			state.EndTime = DateTime.Now;

			if (!state.FileSize.HasValue || state.TotalRead < state.FileSize)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Error downloading {downloadable.CanonicalName}");
			}
			else
			{
				Lumberjack.Log(Lumberjack.Severity.Debug, $"Downloaded '{filePath}'.");
				state.Success = true;
			}

			Analytics.LogPackageDownload(downloadable, state);

			return state.Success;
		}

		private void HTTPResponseCallback(IAsyncResult result)
		{
			// State of request is asynchronous, and tied to this particular try. This means this function can never
			// possibly run concurrently for multiple tries.
			var attemptState = (AttemptState)result.AsyncState;

			// Prepare the data structure
			var request = attemptState.Request;

			try
			{
				var response = (HttpWebResponse)request.EndGetResponse(result);

				if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
				{
					Lumberjack.Log(Lumberjack.Severity.Error, $"Got non-OK HTTP status: {response.StatusCode}");
					TimeoutCallback(attemptState, true);
					return;
				}

				if (attemptState.State.FileSize.HasValue && attemptState.State.FileSize != response.ContentLength + attemptState.State.TotalRead)
				{
					Lumberjack.Log(Lumberjack.Severity.Error, "Got different values for file size.");
					TimeoutCallback(attemptState, true);
					return;
				}

				// If we don't know the true file size, use the one we received now, if the server sent one.
				if (!attemptState.State.FileSize.HasValue && response.ContentLength >= 0)
				{
					attemptState.State.FileSize = response.ContentLength;
				}

				attemptState.State.StartTransferTime = DateTime.Now;
				var stream = response.GetResponseStream();
				attemptState.ResponseStream = stream;
				ThreadPool.RegisterWaitForSingleObject(
					stream.BeginRead(attemptState.BufferRead, 0, AttemptState.BufferSize, HTTPStreamReadCallback, attemptState).AsyncWaitHandle,
					TimeoutCallback, attemptState, DownloadTimeout, true);
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Got error in Response callback for try {attemptState.TryNumber}: {e.Message}");
				attemptState.IsCancelled = true;
				attemptState.Request.Abort();
				attemptState.AllDone.Set();
			}
		}

		private void HTTPStreamReadCallback(IAsyncResult asyncResult)
		{
			// State of request is asynchronous, and tied to this particular try. This means this function can never
			// possibly run concurrently for multiple tries.
			var attemptState = (AttemptState)asyncResult.AsyncState;

			// Need to handle some cancellation we had requested explicitly.
			if (attemptState.State.CancelToken.IsCancellationRequested)
			{
				attemptState.Request.Abort();
				attemptState.AllDone.Set();
				return;
			}

			var responseStream = attemptState.ResponseStream;

			try
			{
				var bytesRead = responseStream.EndRead(asyncResult);

				if (bytesRead > 0)
				{
					// Don't keep erroring if already cancelled.
					if (attemptState.IsCancelled)
					{
						return;
					}

					attemptState.State.TotalRead += bytesRead;
					OnFileDownloadProgressChanged(new FileDownloaderProgressChangedEventArgs(attemptState.State.TotalRead));

					attemptState.State.OutFile.Write(attemptState.BufferRead, 0, bytesRead);

					ThreadPool.RegisterWaitForSingleObject(
						responseStream.BeginRead(attemptState.BufferRead, 0, AttemptState.BufferSize, HTTPStreamReadCallback, attemptState).AsyncWaitHandle,
						TimeoutCallback, attemptState, DownloadTimeout, true);
				}
				else
				{
					responseStream.Close();
					attemptState.AllDone.Set();
				}
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Got error in Read callback in try {attemptState.TryNumber}: {e.Message}");
				attemptState.IsCancelled = true;
				attemptState.Request.Abort();
				attemptState.AllDone.Set();
			}
		}

		private void TimeoutCallback(object state, bool timedOut)
		{
			if (timedOut)
			{
				var attemptState = (AttemptState)state;
				attemptState.Request.Abort();
				attemptState.IsCancelled = true;
				attemptState.AllDone.Set();
			}
		}

		protected virtual void OnFileDownloadProgressChanged(FileDownloaderProgressChangedEventArgs e)
		{
			FileDownloadProgressChanged?.Invoke(this, e);
		}
	}
}
