/*
 * Carries a message id and an error code; implicit conversions let an ErrorCode or an int be used
 * wherever a Message is expected.
 */
namespace McfSdkLib.Models
{
    using McfSdkLib.Models.Enums;

    public class Message
    {
        public int MessageId
        {
            get;
            set;
        }

        public int Error
        {
            get;
            set;
        }

        //------------------------------------------------------------------------------

        public static implicit operator Message(ErrorCode errorCode)
        {
            // An error-only result, whose MessageId stays 0.
            return new Message { Error = (int)errorCode };
        }

        //------------------------------------------------------------------------------

        public static implicit operator Message(int messageId)
        {
            // A bare id becomes a successful message that carries that id.
            return new Message { MessageId = messageId, Error = (int)ErrorCode.Success };
        }
    }
}
