/*
 * Runs a blocking retry loop for a connection request. RequestConnect arms it with a fresh
 * cancellation source and a zero count. ScheduleConnectionRequestRetry then waits out a response
 * window and calls the injected connect delegate again. Cancel ends the loop by signalling that
 * shared source. The loop recurses once per attempt and stops when the wait is cancelled or the
 * retry limit is reached, at which point MaxRetryCountReached fires; arming first matters because
 * scheduling reads the count and source that RequestConnect resets.
 */
using System;
using System.Threading;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Support;

namespace McfSdkLib.Session.Connections
{
    internal class ConnectionRequestRetryManager
    {
        /// <summary>
        /// Replaced on each RequestConnect. Cancel signals and disposes it, which is what lets the
        /// wait in IsRetryCancelled return early.
        /// </summary>
        private CancellationTokenSource _cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Length of each wait for a response before the next attempt, used by IsRetryCancelled.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Counts only the retries after the first request, so the log reports this value plus one
        /// as the total number of attempts.
        /// </summary>
        private const int MAX_RETRY_COUNT = 2;

        internal event EventHandler MaxRetryCountReached;

        private int _retryCount;
        private bool _isRetrying;
        private readonly Func<int, string, ContinuityNetworkPolicy, ErrorCode> CoreRequestConnect;

        internal ConnectionRequestRetryManager(Func<int,string, ContinuityNetworkPolicy, ErrorCode> retryAction)
        {
            CoreRequestConnect = retryAction;
        }

        internal bool RequestConnect()
        {
            // Returns false so that a second request cannot reset the count and source of a loop
            // already in progress.
            if (_isRetrying) return false;
            _isRetrying = true;
            _cancellationSource = new CancellationTokenSource();
            _retryCount = 0;
            return true;
        }

        internal bool Cancel()
        {
            Logger.LogInfo("Canceling connection retry process");
            // Returns false when no loop is armed, leaving the current source untouched.
            if (!_isRetrying) return false;
            _isRetrying = false;
            _cancellationSource.Cancel();
            _cancellationSource.Dispose();
            return true;
        }

        /// <summary>
        /// Blocks the calling thread, because each pass first waits up to Timeout. Trace: count 0,
        /// wait 30 s, count becomes 1 and connect is called; recurse, wait, count becomes 2 and
        /// connect is called; recurse, wait, count 2 reaches MAX_RETRY_COUNT and the event fires.
        /// That is two extra requests over about 90 s. deviceId is used only in log text.
        /// </summary>
        internal void ScheduleConnectionRequestRetry(string deviceId, int serverListenerPort, string btMac,
                                                     ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            Logger.LogInfo($"Schedule retry for {StringMasker.MaskDeviceId(deviceId)}");

            try
            {
                if (IsRetryCancelled())
                {
                    Logger.LogInfo($"Cancellation of retry for {StringMasker.MaskDeviceId(deviceId)}");
                    return;
                }

                Logger.LogInfo($"No response for RequestConnect received... Retrying connection for {StringMasker.MaskDeviceId(deviceId)}");

                if (_retryCount >= MAX_RETRY_COUNT)
                {
                    Logger.LogInfo($"Max number of retries ({MAX_RETRY_COUNT + 1}) for connection to {StringMasker.MaskDeviceId(deviceId)} reached! Stop retrying");
                    // Raised with empty EventArgs, so subscribers learn only that the limit was
                    // reached.
                    MaxRetryCountReached?.Invoke(this, new EventArgs());
                    return;
                }

                _retryCount++;

                // The returned ErrorCode is not inspected, and the next pass is scheduled either
                // way.
                CoreRequestConnect(serverListenerPort, btMac, continuityNetworkPolicy);

                ScheduleConnectionRequestRetry(deviceId, serverListenerPort, btMac, continuityNetworkPolicy);
            }
            catch (Exception ex)
            {
                // Any exception, whether from the connect delegate or from the wait, ends the loop
                // here without raising MaxRetryCountReached.
                Logger.LogException(ex);
            }
        }

        private bool IsRetryCancelled()
        {
            // True if the source is already cancelled, or if Cancel signals the wait handle within
            // Timeout. False after a full 30 s wait with no cancel, which means no response came
            // and a retry is due.
            return _cancellationSource.Token.IsCancellationRequested || _cancellationSource.Token.WaitHandle.WaitOne((int)(Timeout.TotalMilliseconds));
        }
    }
}
