/*
 * Supplies, through ICommonErrors, the Utility-prefixed ErrorCode values for initialization,
 * unavailability and illegal arguments, each as a fixed property.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Utility
{
    internal class UtilityCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError => ErrorCode.UtilityInitializationError;

        public ErrorCode UnavailableError => ErrorCode.UtilityUnavailableError;

        public ErrorCode IllegalArgumentError => ErrorCode.UtilityIllegalArgumentError;
    }
}
