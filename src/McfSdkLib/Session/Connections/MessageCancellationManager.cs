/*
 * Tracks in-flight messages by id so they can be cancelled one at a time or all together. The
 * actual cancellation is handed to the MessageManager registered for each id. Entries are added
 * when processing starts and removed on finish or cancel.
 */
using System.Collections.Generic;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session.Connections
{
    internal partial class MessageCancellationManager
    {
        /// <summary>
        /// Sorted by id, so CancelAllMessages visits messages in ascending id order.
        /// </summary>
        private readonly SortedDictionary<int, IOCancelInfo> MessagesInfo = new SortedDictionary<int, IOCancelInfo>();

        internal void AddProcessingMessage(int id, MessageManager messageManager)
        {
            // Indexer assignment replaces any entry already stored under the same id instead of
            // throwing.
            MessagesInfo[id] = new IOCancelInfo(messageManager);
        }

        internal void FinishedProcessingMessage(int id)
        {
            if (MessagesInfo.ContainsKey(id))
            {
                MessagesInfo[id].FinishProcessing();
                MessagesInfo.Remove(id); // remove completed messages
            }
        }
        
        /// <summary>
        /// Checks run in order: a negative id gives an illegal-argument error and an unknown id
        /// gives not-found. A completed entry is dropped and gives illegal-state. Otherwise the
        /// owner's result is returned and the entry is removed whatever that result was.
        /// </summary>
        internal ErrorCode CancelMessage(int id)
        {
            if (id < 0) return ErrorCode.SessionIllegalArgumentError;
            if (!MessagesInfo.ContainsKey(id)) return ErrorCode.SessionNotFoundError;            
            if (MessagesInfo[id].IsCompleted)
            {
                MessagesInfo.Remove(id);
                return ErrorCode.SessionIllegalStateError;
            }
            
            var error = MessagesInfo[id].MessageManager.Cancel(id);
            MessagesInfo.Remove(id);
            return error;
        }

        internal void CancelAllMessages()
        {
            Logger.LogInfo($"Cancelling {MessagesInfo.Count} messages.");
            // The SortedDictionary itself cannot be enumerated while it changes without throwing,
            // hence the snapshot copy.
            foreach (var message in new List<KeyValuePair<int, IOCancelInfo>>(MessagesInfo)) // a cancel's callback removes its message
            {
                var ioInfo = message.Value;
                if (!ioInfo.IsCompleted)
                {
                    var messageId = message.Key;
                    ioInfo.MessageManager.Cancel(messageId);
                }
            }
        }
    }
}
