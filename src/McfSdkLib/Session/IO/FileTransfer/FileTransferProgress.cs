/*
 * Tracks one transfer's progress and reports it on a 1000 ms timer rather than on every update.
 * Setup must run first, because it creates the event args and the timer. Run starts the timer,
 * awaits the transfer tasks, tears the timer down and reduces their results to one error code.
 * Worker tasks write progress through UpdateProgress, which is ignored once the state leaves the
 * running states; SetAsCanceled and SetAsFailed report immediately.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using McfSdkLib.Models.Enums;
using McfSdkLib.Logging;
using McfSdkLib.Support;

namespace McfSdkLib.Session.IO.FileTransfer
{
    internal class FileTransferProgress
    {
        private FileProgressChangedEventArgs ProgressEventArgs;
        
        /// <summary>
        /// At one tick per 1000 ms, 120 ticks without a progress change, about two minutes, turn
        /// the state into TimeOut.
        /// </summary>
        private const int MAX_NUMBER_OF_RETRIES = 120;
        private int NumberOfRetries;
        private double LastFileProgress;

        private System.Timers.Timer progressNotifierTimer;
        private Stopwatch stopwatch;

        internal System.Action<FileProgressChangedEventArgs> OnFileProgressChanged { get; set; }

        internal void Setup(int id)
        {
            ProgressEventArgs = new FileProgressChangedEventArgs(id, FileTransferState.None, 0);

            progressNotifierTimer = new System.Timers.Timer(FileTransferConfiguration.PROGRESS_NOTIFIER_TIMEOUT);
            progressNotifierTimer.Elapsed += OnProgressNotifierTimerElapsed;
            progressNotifierTimer.AutoReset = true;
        }

        internal async Task<ErrorCode> Run(Task<ErrorCode>[] tasks, double fileStreamLength, CancellationToken cancellationToken)
        {
            stopwatch = Stopwatch.StartNew();
            progressNotifierTimer.Start();
            // Suspension is kept off only while the tasks run; it is allowed again before any
            // result is inspected.
            SystemSettings.PreventSystemSuspension();
            ErrorCode[] ret = await Task.WhenAll(tasks);
            SystemSettings.AllowSystemSuspension();
            stopwatch.Stop();
            progressNotifierTimer.Stop();
            progressNotifierTimer.Elapsed -= OnProgressNotifierTimerElapsed;
            progressNotifierTimer.Close();

            // ret[0] is the sender's result; when it is not a peer cancel, a requested
            // cancellation throws here and the caller's OperationCanceledException handler reports
            // Canceled, skipping the log below.
            if (ret[0] != ErrorCode.SessionSendFileCanceledError)
                cancellationToken.ThrowIfCancellationRequested(); // During streaming cancel is handled in sender

            Logger.LogWarn(string.Format("FileId: {0} Transfer finished. ", ProgressEventArgs.Id)
                + string.Format("Elapsed time: {0}; ", stopwatch.Elapsed)
                + string.Format("Rate: {0} Mbps", ((fileStreamLength * 8.0) / 1048576) / stopwatch.Elapsed.TotalSeconds)
            );

            bool success = System.Array.TrueForAll(ret, x => x == ErrorCode.Success);
            // Returns the first non-success in array order, so the sender's error wins over the
            // reader's.
            return (success) ? ErrorCode.Success : System.Array.Find(ret, x => x != ErrorCode.Success);
        }

        /// <summary>
        /// Reports only while Sending or Receiving: a changed value is sent and resets the counter,
        /// an unchanged value increments it, and reaching the limit reports TimeOut once, since the
        /// state then no longer matches.
        /// </summary>
        internal void OnProgressNotifierTimerElapsed(object sender, ElapsedEventArgs eventArgs)
        {
            if (ProgressEventArgs.State == FileTransferState.Sending ||
                ProgressEventArgs.State == FileTransferState.Receiving)
            {
                if (NumberOfRetries >= MAX_NUMBER_OF_RETRIES)
                {
                    ProgressEventArgs.State = FileTransferState.TimeOut;
                    OnFileProgressChanged.Invoke(ProgressEventArgs);
                    Logger.LogInfo(string.Format("FileId {0}: Stopping file Transfer after retrying {1} times",
                        ProgressEventArgs.Id, MAX_NUMBER_OF_RETRIES));
                }
                else if (ProgressEventArgs.Progress == LastFileProgress)
                {
                    NumberOfRetries++;
                }
                else
                {
                    OnFileProgressChanged.Invoke(ProgressEventArgs);
                    NumberOfRetries = 0;
                    LastFileProgress = ProgressEventArgs.Progress;
                }
            }
        }

        internal void UpdateProgress(double newProgress, FileTransferState state)
        {
            // After Canceled, Failed or TimeOut the state is no longer running, so late updates
            // from a worker cannot overwrite it.
            if (IsRunning())
            {
                ProgressEventArgs.Progress = newProgress;
                ProgressEventArgs.State = state;
            }
        }

        internal bool IsRunning()
        {
            return (ProgressEventArgs.State.Equals(FileTransferState.None) ||
                ProgressEventArgs.State.Equals(FileTransferState.Requesting) ||
                ProgressEventArgs.State.Equals(FileTransferState.Receiving) ||
                ProgressEventArgs.State.Equals(FileTransferState.Sending)) 
                ? true : false;
        }

        internal void SetAsCanceled()
        {
            // Progress is reset to 0 and the callback fires at once, since the timer only reports
            // Sending or Receiving.
            ProgressEventArgs.State = FileTransferState.Canceled;
            ProgressEventArgs.Progress = 0;
            OnFileProgressChanged.Invoke(ProgressEventArgs);
        }

        internal void SetAsFailed()
        {
            ProgressEventArgs.State = FileTransferState.Failed;
            ProgressEventArgs.Progress = 0;
            OnFileProgressChanged.Invoke(ProgressEventArgs);
        }
    }
}
