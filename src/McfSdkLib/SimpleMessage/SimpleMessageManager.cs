/*
 * Provides simple-message sending and the message listener on top of the core simple-message
 * component taken from the global context. Each public call first runs the shared precondition
 * check against the core connectivity manager's state. If that check fails, its error code is
 * returned unchanged; otherwise the call goes to the core and the core's result is returned as an
 * int or a Message. Core events are logged and raised again as this manager's own events, using
 * subscriptions made once in the constructor.
 */
using McfSdkLib.Common;
using McfSdkLib.Core;
using McfSdkLib.Core.Events;
using McfSdkLib.Context;
using McfSdkLib.Interface;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Support;
using System.Runtime.CompilerServices;

namespace McfSdkLib.SimpleMessage
{
    internal class SimpleMessageManager : ISimpleMessageManager
    {
        public event MessageSentEventHandler MessageSent;
        public event MessageReceivedEventHandler MessageReceived;
        public event SimpleMessageErrorOccurredEventHandler SimpleMessageErrorOccurred;

        private GlobalContext Context = GlobalContext.Instance;

        private readonly ICoreSimpleMessage core;
        private readonly CommonValidator commonValidator;

        /// <summary>
        /// Upper bound in bytes for an outgoing payload: a 20000-byte message is accepted and a
        /// 20001-byte message is rejected.
        /// </summary>
        private const int MESSAGE_SIZE_LIMIT = 20000;

        internal SimpleMessageManager()
        {
            this.core = GlobalContext.Instance.Core.SimpleMessage;
            // Subscribed here and not unsubscribed anywhere in this class, so each core event
            // reaches the matching relay handler below for the manager's lifetime.
            core.MessageSent += OnMessageSent;
            core.MessageReceived += OnMessageReceived;
            core.ErrorOccurred += OnErrorOccurred;
            this.commonValidator = new CommonValidator(new SimpleMessageCommonErrors());
        }

        /// <summary>
        /// 심플 메시지를 수신하기 위해 <see cref="Stream"/> 스레드를 실행시킴.
        /// </summary>
        /// <returns></returns>
        public int StartMessageListener()
        {
            Logger.LogDebug("[+]");

            var errorCode = CheckCoreConnectivityPreConditions();

            if (errorCode.Failed())
            {
                Logger.LogDebug("[-]");

                return (int)errorCode;
            }

            errorCode = core.StartMessageListener();

            Logger.LogWarn("Result = " + errorCode.ToLongString());

            Logger.LogDebug("[-]");

            return (int)errorCode;
        }

        /// <summary>
        /// 심플 메시지를 수신하기 위해 실행중이던 <see cref="Stream"/> 스레드를 중단시킴.
        /// </summary>
        /// <returns></returns>
        public int StopMessageListener()
        {
            Logger.LogDebug("[+]");

            var errorCode = CheckCoreConnectivityPreConditions();

            if (errorCode.Failed())
            {
                Logger.LogDebug("[-]");

                return (int)errorCode;
            }

            errorCode = core.StopMessageListener();

            Logger.LogWarn("StopMessageListener result = " + errorCode.ToLongString());

            Logger.LogDebug("[-]");

            return (int)errorCode;
        }

        /// <summary>
        /// 연결된 장치에게 심플 메시지를 전송함.
        /// </summary>
        /// <param name="deviceId">MCF 장치 id.</param>
        /// <param name="message">송신 메시지. (최대 20000 만큼 전송 가능)</param>
        /// <returns></returns>
        public Message SendSimpleMessage(string deviceId, byte[] message)
        {
            Logger.LogDebug("[+]");

            string maskedDeviceId = StringMasker.MaskDeviceId(deviceId);

            Logger.LogInfo("Sending SimpleMessage | DeviceId: " + maskedDeviceId + " | Message length = " + (message?.Length ?? 0));

            var result = new Message();

            // The member name is passed explicitly because the trailing params array cannot be
            // filled while relying on CallerMemberName. This lets the validator receive deviceId
            // and message together with the method name.
            var errorCode = CheckCoreConnectivityPreConditions(nameof(SendSimpleMessage), deviceId, message);

            if (errorCode.Failed())
            {
                result.Error = (int)errorCode;
                return result;
            }

            // A null message is reported as a size error rather than an illegal argument, unless
            // the precondition check above has already rejected it.
            if (message == null || message.Length > MESSAGE_SIZE_LIMIT)
            {
                // Converted to Message by an explicit cast from ErrorCode, whereas the
                // precondition path builds a Message and sets Error directly.
                return (Message)ErrorCode.SimpleMessageSizeLimitExceededError;
            }

            // The core addresses peers by Bluetooth MAC, so the device id is translated through
            // the device helper before sending.
            var bluetoothMac = this.Context.DeviceHelper.GetBluetoothMac(deviceId);

            errorCode = core.SendMessage(bluetoothMac, message);

            Logger.LogWarn("Sending SimpleMessage | DeviceId: " + maskedDeviceId + " | Result = " + errorCode.ToLongString());

            Logger.LogDebug("[-]");

            return (Message)errorCode;
        }

        private void OnMessageSent(int messageId, CoreResult result)
        {
            Logger.LogInfo($"messageId = {messageId}; result = {result.ToLongString()}");
            MessageSent?.Invoke(messageId, result);
        }

        private void OnMessageReceived(string deviceId, byte[] message)
        {
            Logger.LogInfo("deviceId = " + StringMasker.MaskDeviceId(deviceId) + "; message length = " + message.Length);
            MessageReceived?.Invoke(deviceId, message);
        }

        private void OnErrorOccurred(CoreResult coreResult)
        {
            Logger.LogInfo("coreResult = " + coreResult.ToLongString());
            SimpleMessageErrorOccurred?.Invoke(coreResult);
        }

        /// <summary>
        /// When called with no arguments, CallerMemberName fills member with the calling method's
        /// name. StartMessageListener and StopMessageListener are therefore validated under their
        /// own names and with no parameters.
        /// </summary>
        private ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            var coreConnectivityManagerInfo = CoreConnectivityManager.Instance.Info;
            return commonValidator.CheckPreConditions(member, coreConnectivityManagerInfo, parameters);
        }
    }
}
