/*
 * Supplies the simple-message error codes that the shared validator returns when initialization,
 * availability or argument checks fail.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.SimpleMessage {
    internal class SimpleMessageCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError => ErrorCode.SimpleMessageInitializationError;

        public ErrorCode UnavailableError => ErrorCode.SimpleMessageUnavailableError;

        public ErrorCode IllegalArgumentError => ErrorCode.SimpleMessageIllegalArgumentError;
    }
}
