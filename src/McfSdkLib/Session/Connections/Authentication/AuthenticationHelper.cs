/*
 * Runs a three-message session handshake over a TCP stream: AUTH_INIT, AUTH_ACK and AUTH_FIN. Each
 * is wrapped in a ContinuityPacket with Id 0 and written or read as a length-delimited protobuf
 * message. AuthenticateAcceptSocket is the side that sends INIT, checks the ACK and sends FIN, and
 * AuthenticateConnectSocketAsync answers INIT with an ACK and then validates the FIN. Payloads are
 * encrypted and decrypted with the shared session key, and each side checks that the peer sent
 * back the hash of a nonce this side generated. Both end with an AuthenticationResult holding the
 * peer UDP port, a nonce and the negotiated encryption and traffic types, or an error code, with
 * exceptions mapped by AuthenticateSocketExceptionHandler.
 */
using System;
using System.IO;
using System.Net.Sockets;
using McfSdkLib.Session.Helpers;
using Google.Protobuf;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections.Authentication.Packet;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.Packet;
using System.Threading.Tasks;

namespace McfSdkLib.Session.Connections.Authentication
{
    internal static class AuthenticationHelper
    {
        /// <summary>
        /// Initiating side: generates a random nonce and sends the encrypted AUTH_INIT, then waits
        /// for AUTH_ACK and checks that it carries the hash of this side's INIT nonce. It then
        /// sends AUTH_FIN with the hash of the ACK's RcvNonce and this side's UDP listener port. On
        /// any failure after the stream is obtained, it disposes the stream before returning
        /// SessionAuthenticationError. On success the result holds the peer UDP port from the ACK,
        /// the ACK's RcvNonce bytes, and the encryption and traffic types the ACK advertised.
        /// </summary>
        internal static async Task<AuthenticationResult> AuthenticateAcceptSocket(TcpClient socket,
            byte[] sessionKey, int udpListenerPort)
        {
            Logger.LogDebug("[+]");

            // The null checks return before any stream is opened, so there is nothing to dispose
            // on these paths.
            if (socket == null)
            {
                Logger.LogError("Invalid TCP Client");
                Logger.LogDebug("[-]");
                return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
            }

            if (sessionKey == null)
            {
                Logger.LogError("Null SessionKey");
                Logger.LogDebug("[-]");
                return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
            }

            NetworkStream stream = null;

            try
            {
                stream = socket.GetStream();

                // send AUTH_INIT

                /* Create random bytes */
                byte[] nonceBytes = CryptographyHelper.CreateIvBytes();

                // initPacket is kept after sending because its GenNonce is needed to verify the
                // hash the peer returns in the ACK.
                AuthInitPacket initPacket = new AuthInitPacket();
                byte[] sndAuthInitPacket = initPacket.ToBytes(sessionKey, nonceBytes);

                if (sndAuthInitPacket == null)
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError("Error while creating AUTH INIT packet - null packet.");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                // All three handshake packets use Id 0; Type is what lets the receiver reject a
                // message that arrives out of step.
                ContinuityPacket sndInitPacket = new ContinuityPacket
                {
                    Id = 0,
                    Type = (int) PacketType.AuthInit,
                    Payload = ByteString.CopyFrom(sndAuthInitPacket)
                };

                // WriteDelimitedTo and ParseDelimitedFrom block on the socket, so they run on the
                // thread pool and are awaited; the length prefix is what frames each message on
                // the stream.
                await Task.Run(() => { sndInitPacket.WriteDelimitedTo(stream); });

                Logger.LogInfo("AUTH_INIT sent");

                // receive AUTH_ACK
                // receiveNonce hash value is included

                ContinuityPacket receivedAckPacket = await Task.Run(() => ContinuityPacket.Parser.ParseDelimitedFrom(stream));

                if (receivedAckPacket == null)
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError("Error while receiving AUTH ACK packet - null packet.");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                // A packet of another type means the peer is not at the ACK step, so the handshake
                // fails rather than reading further.
                if (receivedAckPacket.Type != (int) PacketType.AuthAck)
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError($"Error while receiving AUTH ACK packet - bad type: {receivedAckPacket.Type}");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                Logger.LogInfo("AUTH_ACK received");

                AuthAckPacket ackPacket =
                    AuthAckPacket.FromBytes(receivedAckPacket.Payload.ToByteArray(), sessionKey);
                // expectedHashNonce is the hash of the peer's RcvNonce in the hex text ToHexString
                // produces; it is not compared here but sent back in the FIN for the peer to
                // verify.
                string expectedHashNonce = ByteArrayHelper.ToHexString(
                    CryptographyHelper.CreateHash(ByteArrayHelper.FromHexString(ackPacket.RcvNonce)));
                // Both sides of the comparison are rendered with BitConverter.ToString
                // (dash-separated, e.g. "0A-1B"), so the ACK's hex text is first decoded to bytes
                // and the format it used on the wire does not affect the match.
                string receivedHashValue = BitConverter.ToString(ByteArrayHelper.FromHexString(ackPacket.HashNonce));
                string sentHashValue = BitConverter.ToString(CryptographyHelper.CreateHash(initPacket.GenNonce));

                AuthFinPacket finPacket = new AuthFinPacket();
                // Fails when the peer did not return the hash of this side's INIT nonce, or when
                // the RcvNonce hash could not be produced.
                if (expectedHashNonce == null || !receivedHashValue.Equals(sentHashValue))
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError("Error AUTH_ACK: Different hash value");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                // Extract local UDP port
                int peerUdpPort = ackPacket.AuthData.LocalUdpPort;
                // Extract nonce
                byte[] nonceB = ByteArrayHelper.FromHexString(ackPacket.RcvNonce);
                // nonceB is both returned in the result and used to encrypt the FIN, so an
                // undecodable RcvNonce aborts the handshake.
                if (nonceB == null)
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError("Error AUTH_ACK: Invalid nonce");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                // These values are adopted as the ACK states them; this side does not compare them
                // with anything of its own.
                EncryptionType supportedEncryptionType = ackPacket.AuthData.EncryptionType;
                NetworkTopology supportedTopology = ackPacket.AuthData.SupportedTopology;
                TrafficType supportedTrafficType = (TrafficType) ackPacket.AuthData.TrafficType;

                // Create FIN packet
                finPacket.HashNonce = expectedHashNonce;
                // The FIN reuses the ACK's AuthData and only replaces LocalUdpPort with this
                // side's listener port, which is why the peer's port was read from it beforehand.
                finPacket.AuthData = ackPacket.AuthData;
                finPacket.AuthData.LocalUdpPort = udpListenerPort;
                // The FIN is encrypted with the peer's nonce, not with the nonce used for this
                // side's INIT.
                byte[] sndAuthFinPacket = finPacket.ToBytes(sessionKey, nonceB);
                if (sndAuthFinPacket == null)
                {
                    // Ignore "Dont dispose" warning here, we are in a failure handler and wish to close socket.
                    stream.Dispose();
                    Logger.LogError("Error AUTH_FIN: Could not encrypt");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                ContinuityPacket sndFinPacket = new ContinuityPacket
                {
                    Id = 0,
                    Type = (int) PacketType.AuthFin,
                    Payload = ByteString.CopyFrom(sndAuthFinPacket)
                };

                await Task.Run(() => { sndFinPacket.WriteDelimitedTo(stream); });

                Logger.LogInfo("Authentication success");

                // The port returned is the one taken from the ACK, not udpListenerPort, which went
                // out in the FIN.
                return new AuthenticationResult(peerUdpPort, nonceB, supportedEncryptionType, supportedTrafficType);
            }
            catch (Exception ex)
            {
                // Ignore dispose warning, handling closing sockets if failure
                stream?.Dispose();
                // stream is still null here if GetStream itself threw; otherwise it is disposed
                // whether the failure came from the socket, parsing or decryption.
                return AuthenticateSocketExceptionHandler(ex);
            }
            finally
            {
                Logger.LogDebug("[-]");
            }
        }

        /// <summary>
        /// Responding side: waits for AUTH_INIT and answers with an AUTH_ACK built from it plus
        /// this side's AuthenticationData, advertising the CTRDiffIV encryption type and encrypted
        /// with the supplied nonce. It then validates the AUTH_FIN, which must carry the hash of
        /// the ACK's GenNonce and the same traffic and data types as authenticationData.
        /// </summary>
        internal static async Task<AuthenticationResult> AuthenticateConnectSocketAsync(TcpClient socket,
            byte[] sessionKey, byte[] nonce, AuthenticationData authenticationData)
        {
            Logger.LogDebug("[+]");

            if (socket == null)
            {
                Logger.LogError("Invalid TCP Client");
                Logger.LogDebug("[-]");
                return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
            }

            try
            {
                // get data
                NetworkStream stream = socket.GetStream();

                // receive AUTH_INIT

                ContinuityPacket receivedInitPacket = await Task.Run(() => ContinuityPacket.Parser.ParseDelimitedFrom(stream));

                if (receivedInitPacket == null)
                {
                    Logger.LogError("Error while receiving AUTH INIT packet - null packet.");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                if (receivedInitPacket.Type != (int) PacketType.AuthInit)
                {
                    Logger.LogError(
                        $"Error while receiving AUTH INIT packet - bad type: {receivedInitPacket.Type}");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                Logger.LogInfo("AUTH_INIT received");

                AuthInitPacket initPacket =
                    AuthInitPacket.FromBytes(receivedInitPacket.Payload.ToByteArray(), sessionKey);

                // Determine encryption type to use during this session

                // Sender is a server
                EncryptionType encryptionType = EncryptionType.CTRDiffIV;

                // create AUTH_ACK

                AuthAckPacket ackPacket = new AuthAckPacket(initPacket);
                // The ACK copies this side's data type, UDP port, traffic type and topology;
                // AuthenticateAcceptSocket in this class builds its FIN from this same AuthData.
                ackPacket.AuthData = new AuthenticationData(authenticationData.DataType,
                    authenticationData.LocalUdpPort, authenticationData.TrafficType, (int) encryptionType,
                    (int) authenticationData.SupportedTopology);

                // The ACK is encrypted with the caller's nonce, and that same nonce is what the
                // success result returns.
                byte[] sndAuthAckPacket = ackPacket.ToBytes(sessionKey, nonce);

                if (sndAuthAckPacket == null)
                {
                    Logger.LogError("Error while creating AUTH ACK packet - null packet");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                ContinuityPacket sndAckPacket = new ContinuityPacket
                {
                    Id = 0,
                    Type = (int) PacketType.AuthAck,
                    Payload = ByteString.CopyFrom(sndAuthAckPacket)
                };

                await Task.Run(() => { sndAckPacket.WriteDelimitedTo(stream); });

                Logger.LogInfo("AUTH_ACK sent");

                // receive AUTH_FIN
                ContinuityPacket receivedFinPacket = await Task.Run(() => ContinuityPacket.Parser.ParseDelimitedFrom(stream));

                if (receivedFinPacket == null)
                {
                    Logger.LogError("Error while receiving AUTH FIN packet - null packet.");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                if (receivedFinPacket.Type != (int) PacketType.AuthFin)
                {
                    Logger.LogError($"Error while receiving AUTH FIN packet - bad type: {receivedFinPacket.Type}");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                AuthFinPacket finPacket =
                    AuthFinPacket.FromBytes(receivedFinPacket.Payload.ToByteArray(), sessionKey);

                Logger.LogWarn($"Fin packet received. UdpPort: {finPacket?.AuthData?.LocalUdpPort}");

                string hashNonce = BitConverter.ToString(CryptographyHelper.CreateHash(ackPacket.GenNonce));
                // As on the initiating side, both hashes pass through bytes and
                // BitConverter.ToString, so the FIN's hex text, written there with ToHexString,
                // can still match.
                string receivedHashNonce = BitConverter.ToString(ByteArrayHelper.FromHexString(finPacket.HashNonce));

                // If RcvHashNonce is different from SHA256._ackPacket.GenNonce_,
                // the authentication process has been unsuccessful
                if (!hashNonce.Equals(receivedHashNonce) ||
                    authenticationData.TrafficType != finPacket.AuthData.TrafficType ||
                    authenticationData.DataType != finPacket.AuthData.DataType)
                {
                    // Besides the hash, the FIN's traffic and data types must equal this side's
                    // own values, so a FIN that changed either fails here.
                    Logger.LogError("Authentication AUTH_FIN error");
                    return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
                }

                // The encryption type returned comes from the FIN and replaces the CTRDiffIV value
                // this side offered in the ACK.
                encryptionType = finPacket.AuthData.EncryptionType;
                NetworkTopology supportedTopology = finPacket.AuthData.SupportedTopology;
                TrafficType supportedTrafficType = (TrafficType) finPacket.AuthData.TrafficType;

                // A local topology of OneOne accepts any peer topology; any other local value
                // needs an exact match, and a mismatch returns SessionPeerSdkNotSupport1toN
                // instead of the general authentication error.
                if (authenticationData.SupportedTopology != supportedTopology &&
                    authenticationData.SupportedTopology != NetworkTopology.OneOne)
                {
                    Logger.LogError("Authentication failed. Supported topology mismatch");
                    return new AuthenticationResult(ErrorCode.SessionPeerSdkNotSupport1toN);
                }

                Logger.LogInfo("Authentication success");
                // The UDP port is the one the peer put in its FIN, while the nonce is the caller's
                // own.
                return new AuthenticationResult(finPacket.AuthData.LocalUdpPort, nonce,
                    encryptionType, supportedTrafficType);
            }
            catch (Exception ex)
            {
                return AuthenticateSocketExceptionHandler(ex);
            }
            finally
            {
                Logger.LogDebug("[-]");
            }
        }

        /// <summary>
        /// Logs an exception from either handshake method and turns it into
        /// SessionAuthenticationError; protobuf parse failures and IOExceptions are additionally
        /// logged as the socket having closed during authentication.
        /// </summary>
        private static AuthenticationResult AuthenticateSocketExceptionHandler(Exception ex)
        {
            if (ex is InvalidProtocolBufferException || ex is IOException)
            {
                Logger.LogError("Socket was closed during authentication.");
                Logger.LogException(ex);
            }
            else
            {
                Logger.LogException(ex);
            }

            Logger.LogError("Authentication failed");
            return new AuthenticationResult(ErrorCode.SessionAuthenticationError);
        }
    }
}
