/*
 * Core-level simple messaging: send bytes to a peer by Bluetooth MAC and start or stop listening;
 * send results arrive via MessageSent.
 */
using McfSdkLib.Core.Events;
using McfSdkLib.Models.Enums;
using McfSdkLib.SimpleMessage;

namespace McfSdkLib.Core
{
    internal interface ICoreSimpleMessage
    {
        event CoreSimpleMessageEvents.MessageSentEventHandler MessageSent;
        event CoreSimpleMessageEvents.MessageReceivedEventHandler MessageReceived;
        event CoreEvents.ErrorOccurredEventHandler ErrorOccurred;

        ErrorCode SendMessage(string btMac, byte[] message);
        ErrorCode StartMessageListener();
        ErrorCode StopMessageListener();
    }
}
