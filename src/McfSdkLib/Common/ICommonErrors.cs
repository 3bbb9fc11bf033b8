/*
 * Supplies the three failure codes CommonValidator returns from its precondition checks.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Common
{
    internal interface ICommonErrors
    {
        ErrorCode InitializationError { get; }
        ErrorCode UnavailableError { get; }
        ErrorCode IllegalArgumentError { get; }
    }
}
