/*
 * Result codes reported by the core, grouped in numeric bands: general results near zero,
 * discovery and advertisement from 1001, simple message from 2001, connection setup from 2201,
 * account from 3001, server from 4001, radio state from 5001, connection rejections from 6001 and
 * 6601, resources from 7001 and permissions from 8001. Members without a value continue from the
 * previous one.
 */
namespace McfSdkLib.Models.Enums
{
    public enum CoreResult
    {
        /// <summary>
        /// UnknownError is -1, so Success is 0 and Failure is 1.
        /// </summary>
        UnknownError = -1,
        Success,
        Failure,
        SessionNotCreated,
        InitializeIllegalArgumentError,
        InitializeUnavailableError,
        WrongBTMacRequested,
        WrongPortRangeRequested,
        UnSupportedApiRequested,
        /// <summary>
        /// The explicit 8 equals the implicit next value after UnSupportedApiRequested (7).
        /// </summary>
        NotSupportedManufacturer = 8,

        /// <summary>
        /// Invalid parameter
        /// </summary>
        DiscoveryIllegalArgumentError = 1001,
        /// <summary>
        /// Initialization Failed
        /// </summary>
        DiscoveryInitializationError,

        /// <summary>
        /// Unavailable
        /// </summary>
        DiscoveryUnavailableError,

        /// <summary>
        /// Sits between the discovery triplet (1001–1003) and the advertisement triplet
        /// (1005–1007).
        /// </summary>
        BluetoothDeviceError = 1004,

        /// <summary>
        /// Invalid parameter
        /// </summary>
        AdvertisementIllegalArgumentError = 1005,
        /// <summary>
        /// Initialization Failed
        /// </summary>
        AdvertisementInitializationError,
        /// <summary>
        /// Unavailable
        /// </summary>
        AdvertisementUnavailableError,


        /// <summary>
        /// Invalid parameter
        /// </summary>
        SimpleMessageIllegalArgumentError = 2001,
        /// <summary>
        /// Initialization Failed
        /// </summary>
        SimpleMessageInitializationError,
        /// <summary>
        /// Unavailable
        /// </summary>
        SimpleMessageUnavailableError,

        /// <summary>
        /// SimpleMessageNotFoundError is 2004 and the size-limit code is 2005.
        /// </summary>
        SimpleMessageNotFoundError = 2004,
        SimpleMessageSizeLimitExceededError,

        BtInitializationFailed = 2201,
        AuthenticationFailed,
        WiFiInitializationFailed,
        WiFiAPNotConnected,
        WiFiAPInfoNone,
        WiFiLocalIPNone,
        AuthenticationTimeOut,

        /// <summary>
        /// Restarts at 2208 after AuthenticationTimeOut (2207), so MessageTimeout is 2209.
        /// </summary>
        OperationCancelled = 2208,
        MessageTimeout,

        SAUnsignedInError = 3001,
        SAAccessTokenExpiredError,
        SASignedInRequiredToUpdateAccessTokenError,
        SASignedInRequiredToActivateError,
        SAReSignInRequiredError,
        SAUnknownError,
        QuavilorAccountUserSignOutError,
        SASignInFailedError,
        QuavilorAccountNotInstalled,

        SCUserServerError = 4001,
        SCDeviceServerError,


        /// <summary>
        /// Radio states: BluetoothStateOff is 5001, WiFiStateOff 5002 and BluetoothStateOn 5003;
        /// Bluetooth info lookup and Wi-Fi Direct failures follow at 5004–5006.
        /// </summary>
        BluetoothStateOff = 5001,
        WiFiStateOff,
        BluetoothStateOn,
        BluetoothInfoNotFoundError,
        WiFiDirectMultipleGuestRoleNotAllowed,
        WiFiDirectConnectionFailed,

        SPPServiceNotFound = 5011,
        SPPSocketConnectionError,
        RemoteBluetoothDeviceNotFound = 5021,

        /// <summary>
        /// Connection rejections run from 6001 (no information) through 6011 (not connectable);
        /// timeouts and peer-side rejections start again at 6601.
        /// </summary>
        ResponseRejectNoInformation = 6001,
        ResponseRejectBusy,
        ResponseRejectNoSession,
        ResponseRejectUnavailableNetwork,
        ResponseRejectNotSameAP,
        ResponseRejectDeviceNotFound,
        ResponseRejectAlreadyConnected,
        ResponseRejectByOtherConnection,
        ResponseRejectByNetworkRestriction,
        ResponseRejectStarTopologyUnsupported,
        ResponseRejectNotConnectable,

        ResponseRejectTimeOut = 6601,
        ResponseRejectPeerCoreStarTopologyUnsupported,
        ResponseRejectPeerSDKStarTopologyUnsupported,
        ResponseRejectPCMonitorIsOff,

        /// <summary>
        /// Values 7001–7003 share their numbers with ErrorCode.CoreResourceNotFound,
        /// CoreResourceNotSupported and CoreResourceDeviceNotFound.
        /// </summary>
        ResourceNotFound = 7001,
        ResourceNotSupported,
        ResourceDeviceNotFound,
        DuplicateResourceFound,
        ResourceInvalidData,
        ResourceInvalidID,

        /// <summary>
        /// Background permission results are 8001–8003; location permission is 8011.
        /// </summary>
        BackgroundAppPermissionDeniedByUser = 8001,
        BackgroundAppPermissionDeniedBySystemPolicy,
        BackgroundAppPermissionUnspecified,
        LocationPermissionNotAvailable = 8011
    }
}
