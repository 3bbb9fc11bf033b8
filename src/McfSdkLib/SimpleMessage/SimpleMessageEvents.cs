/*
 * Delegate types for simple messages: a sent result by message id, a received payload by device
 * id, and errors.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.SimpleMessage
{
    public delegate void MessageSentEventHandler(int messageId, CoreResult result);
    public delegate void MessageReceivedEventHandler(string deviceId, byte[] message);
    public delegate void SimpleMessageErrorOccurredEventHandler(CoreResult coreResult);
}
