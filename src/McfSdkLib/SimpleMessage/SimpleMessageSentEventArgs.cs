using McfSdkLib.Models.Enums;
using System;

namespace McfSdkLib.SimpleMessage
{
    /// <summary>
    /// 심플 메시지 송신 성공/실패 여부에 대한 이벤트.
    /// </summary>
    public class SimpleMessageSentEventArgs : EventArgs
    {
        /// <summary>
        /// Only this library creates these args; outside code can read Result but not set it.
        /// </summary>
        internal SimpleMessageSentEventArgs() { }

        /// <summary>
        /// 심플 메시지 송신 처리 결과.
        /// </summary>
        public CoreResult Result { get; internal set; }
    }
}
