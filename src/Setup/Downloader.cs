/*
 * Fetches every downloadable in the session config into the download cache, or, in offline mode,
 * extracts them from the data CAB instead. Online, each item is reused if a file already at its
 * location passes signature validation. Otherwise that file is deleted, and the item is downloaded
 * and validated again. Progress is reported as a running byte total against the configured total
 * size, and a per-file completion event fires for each item, both online and offline. The first
 * failure stops the whole run with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Daybreak.Core;
using Dawn.Models;
using Microsoft.Deployment.Compression;

namespace Dawn.Setup
{
    public class Downloader
    {
        /// <summary>
        /// DownloadedBytes is cumulative across files, not per file.
        /// </summary>
        public event EventHandler<DownloaderProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloaderFileCompletedEventArgs> DownloadFileCompleted;
        /// <summary>
        /// Only raised through ExtractOfflineInstallData, which passes this delegate to the
        /// session's CAB extraction.
        /// </summary>
        public event EventHandler<ArchiveProgressEventArgs> UncompressProgress;

        private readonly DawnSession _session;
        /// <summary>
        /// Sum of the FileSize values of items already finished, whether reused or downloaded; it
        /// is set to zero only in the constructor.
        /// </summary>
        private long _downloadedBytes;
        private long _totalBytes;

        public Downloader(DawnSession session)
        {
            _session = session;
            _downloadedBytes = _totalBytes = 0;
            // The cache is initialised at construction, before any download location is checked in
            // Download.
            _session.InitialiseDownloadCache();
        }

        public bool Download(CancellationToken token)
        {
            // TotalBytes comes from the config's declared total, not from adding up the items.
            _totalBytes = _session.Config.TotalDownloadSize;
            if (_session.OfflineMode)
            {
                // The offline path raises file-completed events but no byte progress events.
                return ExtractOfflineInstallData();
            }

            foreach (var downloadable in _session.Config.Downloadables)
            {
                // Cancellation is checked before each item and throws OperationCanceledException
                // instead of returning false.
                token.ThrowIfCancellationRequested();

                var downloadRequired = true;
                if (File.Exists(_session.GetDownloadLocation(downloadable)))
                {
                    if (Security.ValidateSignature(_session.GetDownloadLocation(downloadable), downloadable.Signature))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Reusing previously downloaded '{downloadable.CanonicalName}'");
                        downloadRequired = false;
                    }
                    else
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Not reusing previously downloaded '{downloadable.CanonicalName}'");
                        // An existing file that fails validation is removed so the download below
                        // starts from nothing.
                        File.Delete(_session.GetDownloadLocation(downloadable));
                    }
                }

                if (downloadRequired)
                {
                    var fileDownloader = new FileDownloader();
                    fileDownloader.FileDownloadProgressChanged += (sender, args) =>
                    {
                        // Adds the current file's bytes to the finished total; e.g. with 100 bytes
                        // finished and 30 of the next file received, this reports 130 of
                        // _totalBytes.
                        OnDownloadProgressChanged(new DownloaderProgressChangedEventArgs(_downloadedBytes + args.DownloadedBytes, _totalBytes));
                    };
                    if (!fileDownloader.DownloadFile(_session, downloadable, token))
                    {
                        return false;
                    }

                    // Items of type Video are accepted without signature validation after
                    // download.
                    if (!(downloadable is Video) && !Security.ValidateSignature(_session.GetDownloadLocation(downloadable), downloadable.Signature))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error validating file '{downloadable.CanonicalName}'");
                        return false;
                    }
                }

                // The declared FileSize is added here, so a reused file moves progress forward by
                // its full size in one step.
                _downloadedBytes += downloadable.FileSize;
                OnDownloadFileCompleted(new DownloaderFileCompletedEventArgs(downloadable));
                OnDownloadProgressChanged(new DownloaderProgressChangedEventArgs(_downloadedBytes, _totalBytes));
            }

            return true;
        }

        /// <summary>
        /// Matches each extracted file name against the downloadables and raises a completion event
        /// for each match. It succeeds only if extraction succeeds and every downloadable was found
        /// in the CAB.
        /// </summary>
        private bool ExtractOfflineInstallData()
        {
            // A copy of the list, so matched items can be removed to track which are still
            // missing.
            var downloadables = _session.Config.Downloadables.ToList();
            // The handler is added to this instance's event, so the delegate passed below also
            // carries any outside subscribers.
            UncompressProgress += (sender, args) =>
            {
                if (args.ProgressType == ArchiveProgressType.FinishFile)
                {
                    foreach (var downloadable in downloadables)
                    {
                        // The comparison uses the session's download file name, so a CAB entry
                        // with another name is never counted.
                        if (_session.GetDownloadFileName(downloadable) == args.CurrentFileName)
                        {
                            Lumberjack.Log(Lumberjack.Severity.Debug, $"{downloadable.CanonicalName} extracted successfully");
                            OnDownloadFileCompleted(new DownloaderFileCompletedEventArgs(downloadable));
                            downloadables.Remove(downloadable);
                            // Breaking right after Remove keeps the enumerator from being advanced
                            // over the changed list, which would throw.
                            break;
                        }
                    }
                }
            };

            if (!_session.ExtractDataCab(UncompressProgress))
            {
                return false;
            }

            // Any item still in the list was absent from the CAB; their names are logged
            // space-separated and the run fails.
            if (downloadables.Count > 0)
            {
                var remainingDownloadables = "";
                foreach (var downloadable in downloadables)
                {
                    remainingDownloadables += $"{downloadable.CanonicalName} ";
                }

                Lumberjack.Log(Lumberjack.Severity.Error, $"Could not find downloadables in CAB: {remainingDownloadables}");
                return false;
            }

            return true;
        }

        public class DownloaderProgressChangedEventArgs : EventArgs
        {
            public long DownloadedBytes { get; set; }
            public long TotalBytes { get; set; }

            public DownloaderProgressChangedEventArgs(long downloadedBytes, long totalBytes)
            {
                DownloadedBytes = downloadedBytes;
                TotalBytes = totalBytes;
            }
        }
        public class DownloaderFileCompletedEventArgs : EventArgs
        {
            public Downloadable File { get; set; }

            public DownloaderFileCompletedEventArgs(Downloadable file)
            {
                File = file;
            }
        }

        protected virtual void OnDownloadProgressChanged(DownloaderProgressChangedEventArgs e)
        {
            // With no subscribers the null-conditional call does nothing.
            DownloadProgressChanged?.Invoke(this, e);
        }

        protected virtual void OnDownloadFileCompleted(DownloaderFileCompletedEventArgs e)
        {
            DownloadFileCompleted?.Invoke(this, e);
        }
    }
}
