/*
 * Extension helpers on CoreResult: only CoreResult.Success counts as success and every other code
 * is a failure. Discovery errors are exactly four codes, three discovery ones plus
 * BluetoothDeviceError. ToLongString renders the name followed by the numeric value in
 * parentheses.
 */
namespace McfSdkLib.Models.Enums
{
    internal static class CoreResultExtensions
    {
        internal static bool Succeeded(this CoreResult status)
        {
            return status == CoreResult.Success;
        }

        internal static bool Failed(this CoreResult status)
        {
            return !status.Succeeded();
        }

        internal static bool IsDiscoveryError(this CoreResult status)
        {
            return status == CoreResult.DiscoveryIllegalArgumentError
                || status == CoreResult.DiscoveryInitializationError
                || status == CoreResult.DiscoveryUnavailableError
                || status == CoreResult.BluetoothDeviceError;
        }

        internal static string ToLongString(this CoreResult code)
        {
            return $"{code} ({(int)code})";
        }
    }
}
