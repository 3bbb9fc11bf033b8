using System;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session.IO
{
    /// <summary>
    /// 메세지 송신 성공/실패 여부 이벤트 정보를 가지고 있는 클래스에 대한 정의입니다.
    /// </summary>
    public class MessageSentEventArgs : EventArgs
    {
        /// <summary>
        /// Only the library can create this. Every property is taken from the arguments as passed,
        /// with no checks, so FailureInformation may be null.
        /// </summary>
        internal MessageSentEventArgs(int id, bool isMessage, ErrorCode error, string failureInformation)
        {
            Id = id;
            IsMessage = isMessage;
            Error = error;
            FailureInformation = failureInformation;
        }

        /// <summary>
        /// 메세지 ID
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// 메세지 여부
        /// </summary>
        public bool IsMessage { get; internal set; }

        /// <summary>
        /// 에러 코드
        /// </summary>
        public ErrorCode Error { get; internal set; }

        /// <summary>
        /// 실패 정보
        /// </summary>
        public string FailureInformation { get; internal set; }
    }
}
