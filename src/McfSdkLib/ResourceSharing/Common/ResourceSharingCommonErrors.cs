/*
 * Supplies the resource-sharing error codes for the shared interface's initialization, unavailable
 * and illegal-argument cases.
 */
using McfSdkLib.Common;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.ResourceSharing.Common
{
    internal class ResourceSharingCommonErrors : ICommonErrors
    {
        public ErrorCode InitializationError { get { return ErrorCode.ResourceSharingInitializationError; } }
        public ErrorCode UnavailableError { get { return ErrorCode.ResourceSharingUnavailableError; } }  
        public ErrorCode IllegalArgumentError { get { return ErrorCode.ResourceSharingIllegalArgumentError; } } 
    }
}
