/*
 * Creates one sender and one receiver that share a single progress manager, so progress in both
 * directions reaches the same OnFileProgressChanged callback. Send and receive calls are passed
 * straight through. Close calls the receiver's CancelReceivingFiles first, then closes every
 * socket the sender and receiver still list and empties both lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Support;
using Timer = System.Timers.Timer;

namespace McfSdkLib.Session.IO.FileTransfer
{
    internal class FileTransferManager
    {
        private readonly FileSender fileSender;
        private readonly FileReceiver fileReceiver;

        /// <summary>
        /// Shared with both the sender and the receiver; the callback assigned here before a
        /// transfer starts is the one that transfer will report to.
        /// </summary>
        internal FileTransferProgressManager fileTransferProgressManager = new FileTransferProgressManager();

        public FileTransferManager()
        {
            fileSender = new FileSender(fileTransferProgressManager);
            fileReceiver = new FileReceiver(fileTransferProgressManager);
        }

        internal void Close()
        {
            fileReceiver.CancelReceivingFiles();
            // After the lists are cleared, a sender that finishes later cannot remove its client,
            // so it does not close the client a second time.
            Close(fileSender.ActiveClients);
            Close(fileReceiver.ActiveClients);
        }

        private void Close(List<TcpClient> ActiveClients)
        {
            // Iterates a snapshot, so a transfer removing its client from the list does not break
            // the loop.
            foreach (TcpClient client in ActiveClients.ToArray())
            {
                CloseClient(client);
            }
            ActiveClients.Clear();
        }

        private static void CloseClient(TcpClient client)
        {
            // Errors are logged and swallowed so one failing client does not stop the others from
            // being closed.
            try
            {
                client.Close();
                client.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        internal async Task ReceiveFileAsync(
            TcpClient tcpClient, bool accept, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType,
            FileTransferRequestReceivedEventArgs requestInfo, CancellationToken cancellationToken)
        {
            await fileReceiver.ReceiveFileAsync(
                tcpClient, accept, sessionKey, nonce, encryptionType, requestInfo, cancellationToken
            );
        }

        internal async Task SendFileAsync(
            int fileId, byte[] fileInfo, System.IO.Stream stream, TcpClient tcpClient, 
            byte[] sessionKey, byte[] nonceB, EncryptionType encryptionType,
            Action<MessageSentEventArgs> messageSentHandler, CancellationToken cancellationToken)
        {
            await fileSender.SendFileAsync(
                fileId, fileInfo, stream, tcpClient, sessionKey, nonceB, encryptionType,
                messageSentHandler, cancellationToken
            );
        }
    }
}
