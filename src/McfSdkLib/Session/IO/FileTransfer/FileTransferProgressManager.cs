/*
 * Keeps one FileTransferProgress per transfer id and forwards calls to it by id; any lookup for an
 * id that was never set up throws.
 */
using McfSdkLib.Models.Enums;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace McfSdkLib.Session.IO.FileTransfer
{
    internal class FileTransferProgressManager
    {
        internal System.Action<FileProgressChangedEventArgs> OnFileProgressChanged { get; set; }
            = delegate (FileProgressChangedEventArgs e) {  }; // NOOP function

        private readonly ConcurrentDictionary<int, FileTransferProgress> fileTransfers
            = new ConcurrentDictionary<int, FileTransferProgress>();
        internal void SetupNewTransfer(int id)
        {
            FileTransferProgress progress = new FileTransferProgress();
            // Delegates are immutable, so each tracker keeps the callback current at setup time;
            // replacing the property later affects only transfers set up afterward.
            progress.OnFileProgressChanged += OnFileProgressChanged;
            // For an id already present TryAdd fails and the existing tracker stays in use, so the
            // new one is set up but never used.
            fileTransfers.TryAdd(id, progress);
            progress.Setup(id);
        }

        internal Task<ErrorCode> RunTransfer(int id, Task<ErrorCode>[] tasks, double fileStreamLength, CancellationToken cancellationToken)
        {
            return fileTransfers[id].Run(tasks, fileStreamLength, cancellationToken);
        }

        internal void UpdateProgress(int id, double newProgress, FileTransferState state)
        {
            // Serialises progress writes from concurrent transfers; cancel and fail calls do not
            // take this lock.
            lock (this)
            {
                fileTransfers[id].UpdateProgress(newProgress, state);
            }
        }

        internal void SetAsCanceled(int id)
        {
            fileTransfers[id].SetAsCanceled();
        }

        internal void SetAsFailed(int id)
        {
            fileTransfers[id].SetAsFailed();
        }
    }
}
