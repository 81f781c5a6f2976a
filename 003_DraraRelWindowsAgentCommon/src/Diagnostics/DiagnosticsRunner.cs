/*
 * Runs a diagnostics collection on a thread-pool thread in steps: create a fresh temp folder, run
 * an external collector into it, add the info as JSON, zip the folder to the target file, delete
 * the folder, then optionally upload the zip. Each step goes through RunStep, which skips work
 * once the shared token is cancelled, reports progress at the step's start percentage, and turns
 * an exception into an Error event plus an Error ending. OnComplete is the single gate for ending
 * a run: the first of success, error or Cancel to reach it cancels the token and raises Completed,
 * and later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsRunner : IDiagnosticsRunner, IDisposable
    {
        #region Dependencies Fields
        private readonly IProcessExecuter _processExecuter;
        private readonly IFileManager _fileManager;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IZipProvider _zipProvider;
        private readonly IDiagnosticsUploader _diagnosticsUploader;
        #endregion

        #region Private Constants
        /// <summary>
        /// Used as the estimate in every step's first progress report.
        /// </summary>
        private const int DEFAULT_ESTIMATE_TIME = 30;

        private const int UPLOAD_TIME_TESTS_COUNT = 3;
        /// <summary>
        /// Size in bytes of each test upload, also the divisor that turns byte counts into
        /// kilobytes for estimates and size text.
        /// </summary>
        private const int UPLOAD_TEST_DATA_SIZE = 1024;
        #endregion

        #region Events
        public event DiagnosticsCompletedEventHandler Completed;
        public event DiagnosticsErrorEventHandler Error;
        public event DiagnosticsProgressEventHandler Progress;
        #endregion

        #region Dispose Pattern
        private bool _disposed;
        #endregion

        #region Private Fields
        /// <summary>
        /// True from Run until OnComplete; it blocks a second run from starting and a second
        /// completion from being raised.
        /// </summary>
        private bool _isRunning;
        private readonly object _completeLock = new object();
        /// <summary>
        /// Created fresh for each run and shared by all steps, the test uploads and the real
        /// upload; cancelled by OnComplete or Dispose.
        /// </summary>
        private CancellationTokenSource _threadCancelToken;
        private DiagnosticsRunContext _context;
        #endregion

        /// <summary>
        /// Overall percentage reported when each step starts; the upload step then scales its own
        /// progress into the remaining 50 points, so 40% uploaded reports 50 + 0.5 × 40 = 70.
        /// </summary>
        private readonly IDictionary<DiagnosticsState, int> _stepStartPercentage = new Dictionary<DiagnosticsState, int>()
            {
                { DiagnosticsState.None, 0 },
                { DiagnosticsState.PrepareCollect, 5 },
                { DiagnosticsState.CollectData, 10 },
                { DiagnosticsState.CollectInfo, 35 },
                { DiagnosticsState.PrepareUpload, 40 },
                { DiagnosticsState.Upload, 50 },
                { DiagnosticsState.Finish, 100 }
            };

        public DiagnosticsRunner(IProcessExecuter processExecuter, IFileManager fileManager, IJsonSerializer jsonSerializer, IZipProvider zipProvider, IDiagnosticsUploader diagnosticsUploader)
        {
            _processExecuter = processExecuter;
            _fileManager = fileManager;
            _jsonSerializer = jsonSerializer;
            _zipProvider = zipProvider;
            _diagnosticsUploader = diagnosticsUploader;
        }

        public int DefaultEstimateTime => DEFAULT_ESTIMATE_TIME;

        /// <summary>
        /// A second call while a run is active is ignored and keeps the context the worker is using.
        /// </summary>
        public void Run(DiagnosticsRunContext context)
        {
            if (_isRunning) return;

            _context = context;

            _threadCancelToken = new CancellationTokenSource();
            _isRunning = true;

            Run();
        }

        #region Public Methods

        private void Run()
        {
            // The whole run happens on a pool thread, so Run returns at once and events arrive on
            // pool or upload-callback threads, not the caller's.
            ThreadPool.QueueUserWorkItem(o =>
            {
                var tempPath = GetDiagnosticsTempFolder();
                // RunStep returns null or false when a step fails or the run is cancelled, so the
                // && chain stops at the first such step and later steps never start.
                var diagnosticsRun = tempPath.IsNotEmpty() &&
                                RunDiagnostics(tempPath) &&
                                 CreateDiagnosticsInfoFile(tempPath) &&
                                 PackageDiagnostics(tempPath);

                // The collected data is in the package now; its folder goes, in the background.
                if (tempPath.IsNotEmpty())
                {
                    _fileManager.DeleteDirectoryAsync(tempPath);
                }

                // Upload is attempted only if packaging succeeded; its own failure or cancellation
                // is reported through OnComplete inside the step.
                if (_context.ShareResult)
                {
                    diagnosticsRun = diagnosticsRun && UploadDiagnostics();
                }

                // A failed or cancelled run has already ended with Error or Cancel, so Success is
                // reported only here.
                if (diagnosticsRun)
                {
                    Progress?.Invoke(this, new DiagnosticsProgressEventArgs("Diagnostics run complete", DiagnosticsState.Finish, 0, _stepStartPercentage[DiagnosticsState.Finish]));
                    OnComplete(DiagnosticsStatus.Success);
                }
            });
        }

        public void Cancel()
        {
            // Goes through the same gate as the other endings, so a cancel after the run has
            // finished is ignored, and the cancelled token makes pending steps return default.
            OnComplete(DiagnosticsStatus.Cancel);
        }

        private string GetDiagnosticsTempFolder()
        {
            return RunStep(DiagnosticsState.PrepareCollect, "Diagnostics run preparation", DEFAULT_ESTIMATE_TIME,
                () =>
                {
                    // A new GUID in its 32-digit form gives each run its own folder under the temp
                    // path.
                    var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

                    if (_fileManager.ExistsAsync(tempPath).Result)
                    {
                        _fileManager.DeleteDirectoryAsync(tempPath).Wait();
                    }
                    _fileManager.CreateDirectoryAsync(tempPath).Wait();

                    return tempPath;
                });
        }

        private bool RunDiagnostics(string targetFolder)
        {
            return RunStep(DiagnosticsState.CollectData, "Collecting diagnostics data", DEFAULT_ESTIMATE_TIME, () =>
            {
                // The collector path is relative to the application base folder, and the target
                // folder is quoted so a path with spaces arrives as one argument.
                var error = _processExecuter.ExecuteWithOutput(new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, _context.DiagnosticsFilePath),
                    Arguments = $"\"{targetFolder}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                }, true).Result;

                // Success is judged by whether the collector wrote any file; when none exist, the
                // returned error text becomes the exception message and RunStep reports it.
                if (_fileManager.DirectoryFilesAsync(targetFolder).Result.IsEmpty())
                {
                    throw new Exception(error ?? string.Empty);
                }
                return true;
            });
        }

        private bool CreateDiagnosticsInfoFile(string targetFolder)
        {
            return RunStep(DiagnosticsState.CollectInfo, "Collecting diagnostics additional information", DEFAULT_ESTIMATE_TIME, () =>
            {
                var infoFile = Path.Combine(targetFolder, _context.InfoFileName);
                var json = _jsonSerializer.Serialize(_context.Info);

                _fileManager.WriteAllTextAsync(infoFile, json).Wait();

                return true;
            });
        }

        private bool PackageDiagnostics(string sourceFolder)
        {
            return RunStep(DiagnosticsState.PrepareUpload, "Packaging diagnostics results", DEFAULT_ESTIMATE_TIME, () =>
            {
                var targetFile = Path.Combine(_context.TargetFolder, _context.TargetFileName);

                _zipProvider.Compress(sourceFolder, targetFile).Wait();

                return true;
            });
        }

        private bool UploadDiagnostics()
        {
            const DiagnosticsState state = DiagnosticsState.Upload;
            const string baseMessage = "Uploading diagnostics results";
            return RunStep(state, baseMessage, DEFAULT_ESTIMATE_TIME, () =>
            {
                Exception exception = null;
                var success = true;

                var targetFile = Path.Combine(_context.TargetFolder, _context.TargetFileName);

                var fileSize = (int)_fileManager.FileSize(targetFile);

                var uploadTime = GetUploadTime(UPLOAD_TEST_DATA_SIZE);

                // Integer division gives whole kilobytes, times the averaged seconds per test
                // upload: a 5,242,880-byte file is 5,120 KB, and at 0.2 s the estimate is 1,024.
                var estimateRunTime = (fileSize / UPLOAD_TEST_DATA_SIZE) * uploadTime;

                var startStepPercentage = _stepStartPercentage[state];
                var formatedMessage = $"{baseMessage} ({{0}} of {{1}})";
                var message = string.Format(formatedMessage, ConvertSizeToText(0), ConvertSizeToText(fileSize));

                Progress?.Invoke(this, new DiagnosticsProgressEventArgs(message, state, (int)estimateRunTime, startStepPercentage));

                // The uploader's error is only captured here and rethrown after the upload
                // finishes, so RunStep reports it as an upload failure.
                _diagnosticsUploader.Error += (sender, e) => { exception = e.Error; };

                _diagnosticsUploader.Completed += (sender, e) =>
                {
                    // A cancelled upload ends the run as Cancel and makes this step return false,
                    // so no Success follows.
                    if (e.Status == DiagnosticsStatus.Cancel)
                    {
                        success = false;
                        OnComplete(DiagnosticsStatus.Cancel);
                    }
                };

                _diagnosticsUploader.Progress += (sender, e) =>
                {
                    // Remaining bytes in whole kilobytes times seconds per test upload, rounded:
                    // 1,048,576 bytes left at 0.2 s gives 1,024 × 0.2 = 204.8, reported as 205.
                    var estimateTime = (int)Math.Round(((e.TotalBytesToSend - e.BytesSent) / UPLOAD_TEST_DATA_SIZE) * uploadTime, 0);
                    var percentage = (int)Math.Round(startStepPercentage + ((100 - startStepPercentage) / 100.0 * e.Percentage), 0);

                    message = string.Format(formatedMessage, ConvertSizeToText(e.BytesSent), ConvertSizeToText(e.TotalBytesToSend));

                    Progress?.Invoke(this, new DiagnosticsProgressEventArgs(message, state, estimateTime, percentage));
                };

                // Passing the runner's token lets the uploader stop the transfer once OnComplete
                // or Dispose cancels it.
                _diagnosticsUploader.UploadAsync(_context.UploadUrl, _context.ClientId, targetFile, _threadCancelToken).Wait();
                if (exception != null)
                {
                    throw exception;
                }

                return success;
            });
        }

        private double GetUploadTime(int size)
        {
            var testData = GenerateUploadData(size);

            double totalUploadTime = 0;
            var totalLock = new object();

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            var tests = new System.Threading.Tasks.Task[UPLOAD_TIME_TESTS_COUNT];

            for (var i = 1; i <= UPLOAD_TIME_TESTS_COUNT; i++)
            {
                // The tests run concurrently, and the lock keeps the shared total consistent as
                // they finish; with times of 0.3, 0.4 and 0.5 s the result is 1.2 / 3 = 0.4 s.
                tests[i - 1] = System.Threading.Tasks.Task.Run(async () =>
                {
                    var elapsed = await TestUploadTimeAsync(testData);

                    lock (totalLock)
                    {
                        totalUploadTime += elapsed;
                    }
                });
            }

            System.Threading.Tasks.Task.WaitAll(tests);

            return totalUploadTime / UPLOAD_TIME_TESTS_COUNT;
        }

        private byte[] GenerateUploadData(int size)
        {
            var random = new Random();
            var builder = new System.Text.StringBuilder(size);

            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            for (var i = 0; i < size; i++)
            {
                // Uppercase ASCII letters encode to one UTF-8 byte each, so the result has exactly
                // size bytes.
                builder.Append(letters[random.Next(letters.Length)]);
            }

            return System.Text.Encoding.UTF8.GetBytes(builder.ToString());
        }

        private async System.Threading.Tasks.Task<double> TestUploadTimeAsync(byte[] testData)
        {
            var timer = new System.Diagnostics.Stopwatch();

            timer.Start();
            // A cancelled run skips the request, and the near-zero elapsed time is still returned.
            if (!_threadCancelToken.IsCancellationRequested)
            {
                await _diagnosticsUploader.FakeUploadAsync(_context.UploadUrl, testData);
            }
            timer.Stop();

            return timer.ElapsedMilliseconds / 1000.0;
        }

        private string ConvertSizeToText(long size)
        {
            // Thresholds derived from 1024: 1,048,576 bytes shows as 1 MB, 1,536 as 1.5 KB, 500 as
            // 500 bytes; at most two decimals are kept.
            const double MB_FORMAT = UPLOAD_TEST_DATA_SIZE * UPLOAD_TEST_DATA_SIZE;
            const double KB_FORMAT = UPLOAD_TEST_DATA_SIZE;

            string text;

            if (size >= MB_FORMAT)
            {
                text = $"{size / MB_FORMAT:0.##} MB";
            }
            else if (size >= KB_FORMAT)
            {
                text = $"{size / KB_FORMAT:0.##} KB";
            }
            else
            {
                text = $"{size} bytes";
            }

            return text;
        }
        #endregion

        #region Private Methods
        private T RunStep<T>(DiagnosticsState state, string message, int estimateTime, Func<T> action)
        {
            try
            {
                // Once the token is cancelled, the step neither reports progress nor runs, and
                // default(T) stops the caller's chain.
                if (!_threadCancelToken.IsCancellationRequested)
                {
                    Progress?.Invoke(this, new DiagnosticsProgressEventArgs(message, state, estimateTime, _stepStartPercentage[state]));

                    return action.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Blocking on .Result or .Wait() wraps failures in an AggregateException, so one
                // level of InnerException is unwrapped to report the actual cause.
                var error = ex.InnerException ?? ex;

                Error?.Invoke(this, new DiagnosticsErrorEventArgs($"Failed on {message.ToLower()}", state, error));

                OnComplete(DiagnosticsStatus.Error);
            }
            return default(T);
        }

        private void OnComplete(DiagnosticsStatus status)
        {
            lock (_completeLock)
            {
                // Only the first ending of a run gets past this check.
                if (!_isRunning) return;

                _threadCancelToken?.Cancel();
                _isRunning = false;
            }

            // The package location is reported with the status even for Error or Cancel, when the
            // file may not exist.
            Completed?.Invoke(this, new DiagnosticsCompletedEventArgs(_context.TargetFolder, _context.TargetFileName, status));
        }
        #endregion

        #region Dispose Pattern Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _threadCancelToken?.Cancel();
                _threadCancelToken?.Dispose();
                _threadCancelToken = null;
            }

            _disposed = true;
        }
        #endregion
    }
}
