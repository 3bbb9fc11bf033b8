/*
 * Carries the outcome of session authentication. On success it holds the peer's UDP port, nonce,
 * encryption type and traffic type together with a success code; on failure it holds just an error
 * code. Because every setter is private, the values are fixed at construction.
 */
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.IO;
using System.Text;

namespace McfSdkLib.Session.Connections.Authentication
{
    /// <summary>
    /// Result of connection establishment.
    /// It is used to return authentication results and also used to let reject any session.
    /// </summary>
    internal struct AuthenticationResult
    {
        internal int PeerUdpPort { get; private set; }
        internal byte[] NonceB { get; private set; }
        internal EncryptionType EncryptionType { get; private set; }
        internal ErrorCode ErrorCode { get; private set; }
        internal TrafficType TrafficType { get; private set; }

        /// <summary>
        /// Set data to all values
        /// </summary>
        internal AuthenticationResult(int peerUdpPort, byte[] nonceB, EncryptionType encryptionType, TrafficType trafficType)
        {
            PeerUdpPort = peerUdpPort;
            NonceB = nonceB;
            EncryptionType = encryptionType;
            TrafficType = trafficType;
            // The full constructor always reports success; failures go through the other
            // constructor.
            ErrorCode = ErrorCode.Success;
        }

        /// <summary>
        /// Set error.
        /// </summary>
        internal AuthenticationResult(ErrorCode errorCode)
        {
            // The error form fills the other fields with fixed values: port 0, a null nonce,
            // CBCSameIV and LowDelay. Callers must therefore check ErrorCode before using any of
            // them.
            PeerUdpPort = default;
            NonceB = default;
            EncryptionType = EncryptionType.CBCSameIV;
            ErrorCode = errorCode;
            TrafficType = TrafficType.LowDelay;
        }

        /// <summary>
        /// The nonce bytes are left out of this text.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();

            result.Append("AuthenticationResult => ");
            result.Append($"{nameof(PeerUdpPort)}: {PeerUdpPort}, ");
            result.Append($"{nameof(EncryptionType)}: {EncryptionType}, ");
            result.Append($"{nameof(TrafficType)}: {TrafficType}, ");
            result.Append($"result: {ErrorCode}");

            return result.ToString();
        }
    }
}
