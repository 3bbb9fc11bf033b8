namespace McfSdkLib.Session.Connections
{
    partial class MessageCancellationManager
    {
        private struct IOCancelInfo
        {
            internal MessageManager MessageManager { get; set; }
            internal bool IsCompleted { get; private set; }

            internal IOCancelInfo(MessageManager connection)
            {
                MessageManager = connection;
                IsCompleted = false;
            }

            internal void FinishProcessing()
            {
                IsCompleted = true;
            }
        }
    }
}
