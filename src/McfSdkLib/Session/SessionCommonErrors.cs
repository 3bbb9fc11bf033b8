/*
 * Maps the three generic validator error kinds onto session-specific error codes, so shared
 * precondition checks report session failures.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session
{
    internal class SessionCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError => ErrorCode.SessionInitializationError;

        public ErrorCode UnavailableError => ErrorCode.SessionUnavailableError;

        public ErrorCode IllegalArgumentError => ErrorCode.SessionIllegalArgumentError;
    }
}
