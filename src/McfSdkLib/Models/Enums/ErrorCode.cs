/*
 * SDK-level error codes in numeric bands: common and utility from 100000, discovery from 101001,
 * simple message from 102001, session from 103001, stream client from 104001, stream server from
 * 104500 and resource sharing from 105001. Members without a value take the previous value plus
 * one.
 */
namespace McfSdkLib.Models.Enums
{
    public enum ErrorCode
    {
        // common
        Success = 100000,
        /// <summary>
        /// McfCoreError is 100001 and InitializeUnavailableError is 100002; 100003 has no member.
        /// </summary>
        McfCoreError,
        InitializeUnavailableError,
        /// <summary>
        /// The explicit 100004 makes the utility codes 100005–100007, CoreIsDead 100008,
        /// BluetoothIsOff 100009 and NetworkUnavailable 100010.
        /// </summary>
        FinalizeUnavailableError = 100004,

        // utility
        UtilityIllegalArgumentError,
        UtilityInitializationError,
        UtilityUnavailableError,
        CoreIsDead,
        BluetoothIsOff,
        NetworkUnavailable,
        /// <summary>
        /// 100011 and 100012 have no member; ShouldUpdateCore follows at 100014.
        /// </summary>
        BluetoothInfoNotFoundError = 100013,

        ShouldUpdateCore = 100014,

        // discovery
        DiscoveryIllegalArgumentError = 101001,
        /// <summary>
        /// The discovery codes and the first three simple-message codes equal 100000 plus the
        /// matching CoreResult value, e.g. 1001 becomes 101001. The size-limit codes differ: 102004
        /// here against 2005 in CoreResult.
        /// </summary>
        DiscoveryInitializationError,
        DiscoveryUnavailableError,

        // message
        SimpleMessageIllegalArgumentError = 102001,
        SimpleMessageInitializationError,
        SimpleMessageUnavailableError,
        SimpleMessageSizeLimitExceededError,

        // session
        SessionIllegalArgumentError = 103001,
        SessionInitializationError,
        SessionUnavailableError,
        SessionNotFoundError,
        SessionIllegalStateError,
        SessionExecutionError,
        SessionSocketError,
        SessionDatagramSizeLimitExceededError,
        SessionDeviceNotFoundError,
        SessionWifiInterfaceInvalidError,
        SessionFailedToUpdatePeerList,
        SessionPeerSdkNotSupport1toN,
        SessionCoreNotSupport1ToNConnection,
        SessionUnableToConnectWithMultipleDevicesError,
        SessionTopologyMismatchError,
        SessionSendFileCanceledError,
        /// <summary>
        /// SessionDisconnectedByPeer is 103017; after SessionAuthenticationError at 103018, the
        /// SessionDeviceDisconnected codes run from 103019 to 103023.
        /// </summary>
        SessionDisconnectedByPeer,
        SessionAuthenticationError,
        SessionDeviceDisconnectedByCoreUnknownReason,
        SessionDeviceDisconnectedByApp,
        SessionDeviceDisconnectedByRemotePeer,
        SessionDeviceDisconnectedByCoreNetworkError,
        SessionDeviceDisconnectedNotSupported,

        // stream client
        StreamClientDisconnectedUnknownReason = 104001,
        StreamClientConnectionUnavailableError,
        StreamClientDisconnectedByTimeout,
        StreamClientIllegalStateError,
        StreamClientIllegalArgumentError,
        StreamClientStatusServerStopped,
        StreamClientAlreadyStreaming,
        StreamClientFailedToSetup,
        StreamClientAlreadyConnected,
        StreamClientNotReady,
        StreamClientWrongState,
        StreamClientFailedToConnect,
        StreamClientFailedToSendRtsp,
        StreamClientVideoStreamOutputNotSet,
        StreamClientFailedToSetVideoStreamOutput,
        StreamClientInternalError,
        StreamClientFailedToRecoverRunner,
        /// <summary>
        /// Jumps to 104100, leaving 104018–104099 without a member.
        /// </summary>
        StreamClientUnknowError = 104100,

        // stream server
        StreamServerAlreadyOpened = 104500,
        /// <summary>
        /// Server codes run contiguously from 104500 up to StreamServerUnavailableError at 104521.
        /// </summary>
        StreamServerAlreadyClosed,
        StreamServerInvalidParameter,
        StreamServerUnitializedVideoStreamer,
        StreamServerUnitializedAudioStreamer,
        StreamServerMicrophoneNotAvailable,
        StreamServerCameraNotAvailable,
        StreamServerVideoEncoderNotAvailable,
        StreamServerAudioEncoderNotAvailable,
        StreamServerVideoEncoderSetupFailed,
        StreamServerAudioEncoderSetupFailed,
        StreamServerEncodingError,
        StreamServerMediaFoundationError,
        StreamServerRtspSocketError,
        StreamServerRtpAudioError,
        StreamServerRtpVideoError,
        StreamServerVideoStreamFailed,
        StreamServerAudioStreamFailed,
        StreamServerUnknowError,
        StreamServerIllegalArgumentError,
        StreamServerInitializationError,
        StreamServerUnavailableError,

        // resource
        ResourceSharingIllegalArgumentError = 105001,
        ResourceSharingInitializationError,
        ResourceSharingUnavailableError,

        /// <summary>
        /// These sit below the 100000 band. Values 7001–7003 equal CoreResult.ResourceNotFound,
        /// ResourceNotSupported and ResourceDeviceNotFound, so casting the integer value from one
        /// enum to the other maps these three members onto each other.
        /// </summary>
        CoreResourceNotFound = 7001,
        CoreResourceNotSupported,
        CoreResourceDeviceNotFound,
    }
}
