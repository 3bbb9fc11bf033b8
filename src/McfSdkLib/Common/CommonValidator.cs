/*
 * Validates the shared preconditions for an SDK call and reports the first one that fails.
 * CheckPreConditions runs three private checks in a fixed order: the core info is present, its
 * status is Running, and no argument is null. Each failure logs the error with the caller's member
 * name and returns a code taken from the injected ICommonErrors, so the codes returned depend on
 * which implementation was passed to the constructor. When all three checks pass, the result is
 * ErrorCode.Success.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Common
{
    internal class CommonValidator
    {
        private ICommonErrors commonErrors;

        internal CommonValidator(ICommonErrors commonErrors)
        {
            this.commonErrors = commonErrors;
        }

        /// <summary>
        /// Check common condition
        /// </summary>
        /// <param name="member">Method name</param>
        /// <param name="info">McfCoreInfo</param>
        /// <param name="parameters">parameters</param>
        /// <returns>ErrorCode</returns>
        internal ErrorCode CheckPreConditions(string member, MCFInfo info, params object[] parameters)
        {
            ErrorCode result;

            result = CheckCoreConnectivityInfoNull(member, info);
            if (result.Failed())
            {
                return result;
            }

            result = CheckCoreConnectivityInfoStatus(member, info);
            if (result.Failed())
            {
                return result;
            }

            result = CheckParametersNull(member, parameters);
            if (result.Failed())
            {
                return result;
            }

            return ErrorCode.Success;
        }

        private ErrorCode CheckCoreConnectivityInfoNull(string member, MCFInfo info)
        {
            if (info == null)
            {
                ErrorCode result = commonErrors.InitializationError;
                // FileName and LineNumber are called here, so the logged path and line are those
                // of this file's call site, not the caller's; only member identifies the caller.
                Logger.LogError(result.ToLongString(), FileName(), member, LineNumber());

                return result;
            }

            return ErrorCode.Success;
        }

        private ErrorCode CheckCoreConnectivityInfoStatus(string member, MCFInfo info)
        {
            if (info.Status != McfCoreStatus.Running)
            {
                ErrorCode result = commonErrors.UnavailableError;
                Logger.LogError(result.ToLongString(), FileName(), member, LineNumber());

                return result;
            }

            return ErrorCode.Success;
        }

        private ErrorCode CheckParametersNull(string member, params object[] parameters)
        {
            // Any stops at the first null element; an empty array yields false.
            bool hasNullParameter = parameters.Any(parameter => parameter == null);
            if (hasNullParameter)
            {
                ErrorCode result = commonErrors.IllegalArgumentError;
                Logger.LogError(result.ToLongString(), FileName(), member, LineNumber());

                return result;
            }

            return ErrorCode.Success;
        }

        private static string FileName([CallerFilePath] string filePath = "") => filePath;

        private static int LineNumber([CallerLineNumber] int lineNumber = 0) => lineNumber;
    }
}
