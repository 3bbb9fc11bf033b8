/*
 * Delegates for core simple messages: send results by message id and received bytes per device.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Core.Events
{
    internal class CoreSimpleMessageEvents
    {
        internal delegate void MessageSentEventHandler(int messageId, CoreResult result);
        internal delegate void MessageReceivedEventHandler(string deviceId, byte[] message);
    }
}
