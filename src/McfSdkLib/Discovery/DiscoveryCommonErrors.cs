/*
 * Supplies the discovery module's error codes through ICommonErrors, so shared code can report
 * initialization, unavailability and bad-argument failures with discovery-specific values.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Discovery
{
    internal class DiscoveryCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError => ErrorCode.DiscoveryInitializationError;

        public ErrorCode UnavailableError => ErrorCode.DiscoveryUnavailableError;

        public ErrorCode IllegalArgumentError => ErrorCode.DiscoveryIllegalArgumentError;
    }
}
