/*
 * Uploads a file to Twitter as chunked media and posts a tweet with it, reporting progress through
 * the host's status reporter or through its own progress window. BeginUpload records the file,
 * signals the host that asynchronous output started, and runs SendTweet on a BackgroundWorker. The
 * completion handler moves to the UI dispatcher, where CompleteUpload either shows an error or
 * copies the tweet URL and shows a toast. The reporter and async output must be set before
 * BeginUpload for them to be used. Both cancel paths set a flag that the worker and the retry loop
 * poll.
 */
namespace TwitterOutput
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using CommonUtilAssembly;
    using Dialogs;
    using Properties;
    using Tweetinvi.Core.Interfaces;

    class Uploader
    {
        /// <summary>
        /// Total attempts for each retried upload step, counting the first try.
        /// </summary>
        const int MAX_RETRIES = 5;

        public void SetAsyncOutput(SNAGITLib.ISnagItAsyncOutput asyncOutput)
        {
            _asyncOutput = asyncOutput;
        }

        private void StartAsync()
        {
            _asyncOutput?.StartAsyncOutput();
        }

        private void FinishAsync(bool success)
        {
            _asyncOutput?.FinishAsyncOutput(success);
        }

        public void SetStatusReporter(SNAGITLib.ISnagitStatusReporterOutput statusReporter, bool bOutputFromEditor)
        {
            _statusReporter = statusReporter;
            _isFromEditor = bOutputFromEditor;
        }

        private void StartOutputProgress()
        {
            // Host reporting is used only when a reporter was set and the output came from the
            // editor; otherwise a standalone progress window is shown, owned by the host window.
            if ((_statusReporter != null) && _isFromEditor)
            {
                _statusReporter.StartOutputProgress(true, true);
            }
            else
            {
                _progressBar = new ProgressBar();
                new System.Windows.Interop.WindowInteropHelper(_progressBar) { Owner = CTwitterOutput.SnagitWindow.Handle };
                // Cancelling from the window reports the async output as finished successfully,
                // then hides and closes the window; the worker notices the flag at its next check.
                _progressBar.CancelClicked += (s, a) =>
                {
                    this._uploadCanceled = true;
                    this.FinishAsync(true);
                    _progressBar.Hide();
                    this.FinishOutputProgress(false);
                };
                _progressBar.Show();
            }
        }

        private void ReportOutputProgress(int progress)
        {
            if ((_statusReporter != null) && _isFromEditor)
            {
                _statusReporter.ReportOutputProgress(progress);
            }
            else if (_progressBar != null)
            {
                // Progress arrives through ProgressChanged, and the window update is invoked
                // synchronously on the UI thread.
                CTwitterOutput.UIThreadDispatcher.Invoke(
                    () =>
                    {
                        _progressBar.Progress = progress;
                    });
            }
        }

        private void FinishOutputProgress(bool success, string outputUrl = "")
        {
            // The reporter is told the result whenever one is set, even when progress went to the
            // standalone window.
            _statusReporter?.FinishOutputProgress(success, ref outputUrl);

            if (_progressBar != null)
            {
                CTwitterOutput.UIThreadDispatcher.Invoke(
                    () =>
                    {
                        _progressBar.Close();
                        _progressBar = null;
                    });
            }
        }

        private void ShowToaster()
        {
            var icon = Path.Combine(CTwitterOutput.PackageDirectory, "TwitterOutput.ico");

            // With a host reporter, the toast goes through that reporter along with the URL;
            // otherwise the wrapper shows it and calls ToasterClicked when it is clicked.
            if (_statusReporter != null)
            {
                var title = Resources.ToasterTitleText;
                var body = Resources.ToasterBodyText;
                var resultUrl = _resultUrl;
                _statusReporter.ShowToaster(ref title, ref body, ref icon, true, ref resultUrl);
            }
            else
            {
                ToasterWrapper.DisplayToaster(Resources.ToasterTitleText, Resources.ToasterBodyText, icon, ToasterClicked);
            }
        }

        public void BeginUpload(string filePath, bool cleanupFile, string tweetText)
        {
            _filePath = filePath;
            _cleanupUploadedFile = cleanupFile;
            StartAsync();
            StartOutputProgress();
            _worker = new BackgroundWorker { WorkerReportsProgress = true };
            _worker.ProgressChanged += (sender, args) => ReportOutputProgress(args.ProgressPercentage);
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            _worker.RunWorkerAsync(new UploadWorkerArgs(tweetText, GetTwitterFileType(filePath)));
        }

        private string GetTwitterFileType(string filePath)
        {
            // Unrecognised extensions fall back to PNG: "shot.JPG" lowercases to ".jpg" and gives
            // "image/jpeg", while ".jpeg" gives "image/png".
            switch (Path.GetExtension(filePath).ToLower())
            {
                case ".gif":
                    return "image/gif";
                case ".jpg":
                    return "image/jpeg";
                case ".mp4":
                    return "video/mp4";
                default:
                    return "image/png";
            }
        }

        void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var workerArgs = (UploadWorkerArgs)e.Argument;
            var tweet = SendTweet(workerArgs.MediaType, workerArgs.Tweet);
            // After a cancel the result is ignored; otherwise a null tweet is thrown, so the
            // completion handler sees e.Error and shows the failure message.
            if (!_uploadCanceled)
            {
                if (tweet != null)
                {
                    _resultUrl = tweet.Url;
                }
                else
                {
                    throw new Exception("Failed to upload media");
                }
            }
        }

        private ITweet SendTweet(string mediaType, string tweetText)
        {
            using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader bReader = new BinaryReader(fs))
            {
                long mediaId;
                TweetinviHelper uploadHelper = new TweetinviHelper();
                // Initialisation is tried once and is not retried.
                if (!uploadHelper.InitUpload(mediaType, (int)bReader.BaseStream.Length, out mediaId))
                {
                    return null;
                }
                int index = 0;
                // Chunks are 1 MiB, and the segment index starts at 0 and rises by one for each
                // appended chunk.
                int bufferSize = 1048576;
                while (bReader.BaseStream.Position != bReader.BaseStream.Length)
                {
                    byte[] fileChunk = bReader.ReadBytes(bufferSize);
                    if (!ExecuteAndRetryIfFail(() => uploadHelper.AppendBytesToUpload(mediaType, mediaId, fileChunk, index)))
                    {
                        return null;
                    }

                    index++;
                    // Reports the percentage of bytes read so far; a 3 MiB file reports 33, 66 and
                    // 100.
                    _worker.ReportProgress((int)((double)bReader.BaseStream.Position / bReader.BaseStream.Length * 100));
                }

                ITweet publishedTweet = null;
                bool succeeded = ExecuteAndRetryIfFail(() => uploadHelper.FinalizeUpload(mediaId));
                if (succeeded)
                {
                    // The publish result is not checked here; if publishing fails, publishedTweet
                    // stays null and the caller treats that as a failed upload.
                    ExecuteAndRetryIfFail(() => uploadHelper.PublishTweet(tweetText, mediaId, out publishedTweet));
                }

                return publishedTweet;
            }
        }

        private bool ExecuteAndRetryIfFail(Func<bool> action)
        {
            int attemptCount = 0;
            bool result = false;
            // Stops on success or cancel. After each failure it waits 2^n seconds plus up to one
            // second of random jitter, so the five failures are followed by waits of about 1, 2,
            // 4, 8 and 16 seconds.
            while (attemptCount < MAX_RETRIES && !_uploadCanceled)
            {
                result = action.Invoke();
                if (result)
                {
                    break;
                }

                Random r = new Random();
                System.Threading.Thread.Sleep(((1 << attemptCount++) * 1000) + r.Next(1001));
            }

            // A step that succeeded still returns false if a cancel was requested in the meantime.
            return result && !_uploadCanceled;
        }

        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Completion is moved to the UI dispatcher because the message box, clipboard and
            // progress window are used from there.
            CTwitterOutput.UIThreadDispatcher.Invoke(
                () =>
                {
                    CompleteUpload(e);
                });
        }

        private void CompleteUpload(RunWorkerCompletedEventArgs e)
        {
            string message = null;
            if (e.Error != null)
            {
                message = Resources.ErrorUploadFailed;
            }
            else if (e.Result != null)
            {
                message = e.Result.ToString();
            }
            
            // A cancelled upload takes neither branch, because the cancel path has already
            // finished progress and async output; only cleanup runs.
            if (!string.IsNullOrEmpty(message) && !_uploadCanceled)
            {
                MessageBox.Show(message, Resources.ErrorTitle);
                FinishOutputProgress(false);
                FinishAsync(false);
            }
            else if (!_uploadCanceled)
            {
                PutOnClipboard();
                ShowToaster();
                FinishOutputProgress(true, _resultUrl);
                FinishAsync(true);
            }

            // The file is deleted whether the upload succeeded, failed or was cancelled.
            if (_cleanupUploadedFile)
            {
                File.Delete(_filePath);
            }

            _worker = null;
        }

        void PutOnClipboard()
        {
            // Two retries means up to three attempts to set the clipboard.
            PutOnClipboardHelper(2);
        }

        void PutOnClipboardHelper(int retries)
        {
            try
            {
                DataObject o = new DataObject();
                o.SetText(_resultUrl);
                Clipboard.SetDataObject(o, true);    
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // ExternalException signals that the clipboard could not be opened; once the
                // retries run out, the user sees an error message instead.
                if (retries > 0)
                {
                    PutOnClipboardHelper(retries - 1);
                }
                else
                {
                    MessageBox.Show(Resources.ErrorClipboard);
                }
            }
        }
        
        /// <summary>
        /// Static so the toaster wrapper can call it without an instance; it opens the URL of the
        /// most recent successful upload across all instances.
        /// </summary>
        public static void ToasterClicked()
        {
            if (!string.IsNullOrEmpty(_resultUrl))
            {
                System.Diagnostics.Process.Start(_resultUrl);
            }
        }

        /// <summary>
        /// Reports progress as failed but the async output as finished successfully, and leaves the
        /// worker to stop at its next cancel check.
        /// </summary>
        public void Cancel()
        {
            _uploadCanceled = true;
            FinishOutputProgress(false);
            FinishAsync(true);
        }

        class UploadWorkerArgs
        {
            public UploadWorkerArgs(string tweetText, string mediaType)
            {
                Tweet = tweetText;
                MediaType = mediaType;
            }

            public string Tweet { get; }

            public string MediaType { get; }
        }

        SNAGITLib.ISnagItAsyncOutput _asyncOutput;
        bool _isFromEditor;
        SNAGITLib.ISnagitStatusReporterOutput _statusReporter;

        ProgressBar _progressBar;
        /// <summary>
        /// Static so ToasterClicked can reach it; it is written on the worker thread in DoWork and
        /// read on the UI thread afterwards.
        /// </summary>
        static string _resultUrl;
        bool _cleanupUploadedFile;
        string _filePath;
        BackgroundWorker _worker;
        /// <summary>
        /// Set by either cancel path and polled by the worker between steps and between retries.
        /// </summary>
        bool _uploadCanceled;
    }
}
