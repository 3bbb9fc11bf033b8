/*
 * Only ErrorCode.Success counts as success; every other code fails. ToLongString renders the name
 * followed by the numeric value in parentheses.
 */
namespace McfSdkLib.Models.Enums
{
    internal static class ErrorCodeExtensions
    {
        internal static bool Succeeded(this ErrorCode code)
        {
            return code == ErrorCode.Success;
        }

        internal static bool Failed(this ErrorCode code)
        {
            return !code.Succeeded();
        }

        internal static string ToLongString(this ErrorCode code)
        {
            return $"{code} ({(int)code})";
        }
    }
}
