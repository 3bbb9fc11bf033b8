/*
 * Public simple messaging: start or stop the listener and send bytes to a device by id, getting a
 * Message back, with events for sent, received and errors.
 */
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.SimpleMessage;

namespace McfSdkLib.Interface
{
    public interface ISimpleMessageManager
    {
        event MessageSentEventHandler MessageSent;
        event MessageReceivedEventHandler MessageReceived;
        event SimpleMessageErrorOccurredEventHandler SimpleMessageErrorOccurred;

        int StartMessageListener();
        int StopMessageListener();
        Message SendSimpleMessage(string deviceId, byte[] message);
    }
}
