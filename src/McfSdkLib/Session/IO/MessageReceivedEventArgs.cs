using System;
using McfSdkLib.Session.IO;

namespace McfSdkLib.Session.IO
{
    /// <summary>
    /// 세션수신 이벤트 정보를 가지고 있는 클래스에 대한 정의입니다.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the library can create this; Payload stays null until it is assigned after
        /// construction.
        /// </summary>
        internal MessageReceivedEventArgs() 
        {
        }

        /// <summary>
        /// 메세지 여부
        /// </summary>
        public bool IsMessage { get; internal set; }

        /// <summary>
        /// 페이로드
        /// </summary>
        public byte[] Payload { get; internal set; }
    }
}
