/*
 * Carries one file transfer's id, state and progress to event handlers.
 */
using System;
using McfSdkLib.Session.IO;

namespace McfSdkLib.Session.IO
{
    public class FileProgressChangedEventArgs : EventArgs
    {
        public int Id { get; internal set; }
        public FileTransferState State { get; internal set; }
        public double Progress { get; internal set; }

        internal FileProgressChangedEventArgs(int? id = null, FileTransferState? state = null, double? progress = null)
        {
            // Each null argument keeps the property's default, so an omitted id stays 0 and an
            // omitted progress stays 0.0.
            Id = id ?? Id;
            State = state ?? State;
            Progress = progress ?? Progress;
        }
    }
}
