/*
 * Supplies the stream-server error codes that the shared validator returns when initialization,
 * availability or argument checks fail.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Stream.Server { 
    internal class StreamServerCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError => ErrorCode.StreamServerInitializationError;

        public ErrorCode UnavailableError => ErrorCode.StreamServerUnavailableError;

        public ErrorCode IllegalArgumentError => ErrorCode.StreamServerIllegalArgumentError;
    }
}
