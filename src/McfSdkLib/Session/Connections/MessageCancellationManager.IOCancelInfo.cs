/*
 * Pairs the MessageManager that owns a pending message with a completion flag, so
 * MessageCancellationManager can send a cancel to the right owner and skip messages marked
 * finished.
 */
namespace McfSdkLib.Session.Connections
{
    partial class MessageCancellationManager
    {
        private struct IOCancelInfo
        {
            internal MessageManager MessageManager { get; set; }
            internal bool IsCompleted { get; private set; }

            internal IOCancelInfo(MessageManager messageManager)
            {
                MessageManager = messageManager;
                IsCompleted = false;
            }

            internal void FinishProcessing()
            {
                IsCompleted = true;
            }
        }
    }
}
