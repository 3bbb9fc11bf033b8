/*
 * Turns the discovery, simple-message and session requests of the core interfaces into JSON
 * commands sent through Command or Call, and turns the events the core pushes back into the
 * matching .NET events. Outgoing methods build an argument object, encode byte arrays as base64
 * and enums by name, and return the ErrorCode that Command maps from the core's result. Raise runs
 * on a link's dispatch thread, one event at a time. It registers any device carried by an event
 * before invoking handlers. The To* helpers rebuild devices, policies and connection info from
 * event JSON, using defaults for missing or unparsable fields.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using McfSdkLib.Context;
using McfSdkLib.Core.Events;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;

namespace McfSdkLib.Core
{
    /// <summary>
    /// The core's discovery, simple message and session parts, and the events the core pushes
    /// </summary>
    internal partial class McfCoreClient : ICoreDiscovery, ICoreSimpleMessage, ICoreSession
    {
        /// <summary>
        /// Backing delegate for ICoreDiscovery.ErrorOccurred, kept apart from IMcfCore's
        /// ErrorOccurred so the core's "DiscoveryErrorOccurred" event reaches only discovery
        /// subscribers.
        /// </summary>
        private CoreEvents.ErrorOccurredEventHandler discoveryErrorOccurred;
        /// <summary>
        /// Backing delegate for ICoreSimpleMessage.ErrorOccurred, raised only by the core's
        /// "SimpleMessageErrorOccurred" event.
        /// </summary>
        private CoreEvents.ErrorOccurredEventHandler simpleMessageErrorOccurred;

        public event CoreDiscoveryEvents.DiscoveryStatusChangedEventHandler DiscoveryStatusChanged;
        public event CoreDiscoveryEvents.DeviceChangedEventHandler DeviceChanged;
        public event CoreDiscoveryEvents.AdvertisementStatusChangedEventHandler AdvertisementStatusChanged;
        public event CoreDiscoveryEvents.ApStatusChangedEventHandler ApStatusChanged;
        public event CoreDiscoveryEvents.CheckVersionResultEventHandler CheckVersionResult;

        /// <summary>
        /// IMcfCore and two of its parts each declare an ErrorOccurred event, so the parts are
        /// implemented explicitly, each with its own delegate field through custom add and remove.
        /// </summary>
        event CoreEvents.ErrorOccurredEventHandler ICoreDiscovery.ErrorOccurred
        {
            add => discoveryErrorOccurred += value;
            remove => discoveryErrorOccurred -= value;
        }

        public event CoreSimpleMessageEvents.MessageSentEventHandler MessageSent;
        public event CoreSimpleMessageEvents.MessageReceivedEventHandler MessageReceived;

        event CoreEvents.ErrorOccurredEventHandler ICoreSimpleMessage.ErrorOccurred
        {
            add => simpleMessageErrorOccurred += value;
            remove => simpleMessageErrorOccurred -= value;
        }

        public event CoreSessionEvents.PreRequestConnectionReceivedEventHandler PreConnectionStatusChanged;
        public event CoreSessionEvents.RequestConnectionReceivedEventHandler RequestConnectionCompletedReceived;
        public event CoreSessionEvents.ConnectionRequestReceivedEventHandler ConnectionRequestReceived;
        public event CoreSessionEvents.ResponseConnectionReceivedEventHandler ResponseConnectionCompletedReceived;
        public event CoreSessionEvents.SessionErrorOccurredEventHandler SessionErrorOccurred;
        public event CoreSessionEvents.DeviceDisconnectedEventHandler DeviceDisconnected;

        //------------------------------------------------------------------------------ discovery

        public ErrorCode StartAdvertisement()
        {
            return Command("StartAdvertisement");
        }

        public ErrorCode StartAdvertisement(byte[] contextData)
        {
            // The context bytes travel as base64 under "packet"; a null array sends a JSON null,
            // because ToBase64 passes null through.
            return Command("StartAdvertisement", new JsonObject { ["packet"] = ToBase64(contextData) });
        }

        public ErrorCode StopAdvertisement()
        {
            return Command("StopAdvertisement");
        }

        public ErrorCode StartDiscovery()
        {
            return Command("StartDiscovery");
        }

        public ErrorCode StartFastDiscovery(int sampleInterval, DeviceType[] deviceTypes)
        {
            // Device types travel as enum names, so [Pc, Unknown] becomes ["Pc","Unknown"]; a null
            // array sends an empty "types" array rather than leaving the field out.
            var types = new JsonArray((deviceTypes ?? new DeviceType[0]).Select(type => (JsonNode)type.ToString()).ToArray());
            return Command("StartFastDiscovery", new JsonObject { ["interval"] = sampleInterval, ["types"] = types });
        }

        public ErrorCode StopDiscovery()
        {
            return Command("StopDiscovery");
        }

        public ErrorCode StartExtendedDiscovery()
        {
            return Command("StartExtendedDiscovery");
        }

        public ErrorCode StopExtendedDiscovery()
        {
            return Command("StopExtendedDiscovery");
        }

        /// <summary>
        /// The devices the core finds; throws McfCoreException when the core cannot be reached
        /// </summary>
        public Device[] GetMyNearbyDevices()
        {
            // Uses Call rather than Command because the answer carries a device list besides the
            // result; an McfCoreException from Call is not caught here and reaches the caller.
            JsonObject answer = Call("GetNearbyDevices");
            CoreResult result = ResultOf(answer);
            if (result.Failed())
            {
                Logger.LogError($"GetNearbyDevices: core result = {result.ToLongString()}");
                // A refusal comes back in-band as a one-element array holding a device that only
                // carries the mapped error code, so callers check that element's error rather than
                // expecting an empty array.
                return new[] { Device.WithError(ToErrorCode(result)) };
            }

            // A missing or non-array "devices" field yields an empty array, and entries that are
            // not JSON objects are skipped.
            return (answer["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(ToDevice).ToArray();
        }

        public ErrorCode CheckApStatus(string bluetoothMac)
        {
            return Command("CheckApStatus", new JsonObject { ["btMac"] = bluetoothMac });
        }

        public ErrorCode CheckVersion(string bluetoothMac)
        {
            return Command("CheckVersion", new JsonObject { ["btMac"] = bluetoothMac });
        }

        public byte GetFrameVersion(string bluetoothMac)
        {
            try
            {
                JsonObject answer = Call("GetFrameVersion", new JsonObject { ["btMac"] = bluetoothMac });
                // A missing frameVersion reads as 0, which is also what a link failure returns, so
                // 0 does not tell the two apart.
                return answer["frameVersion"]?.GetValue<byte>() ?? 0;
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                return 0;
            }
        }

        //------------------------------------------------------------------------------ simple messages

        public ErrorCode SendMessage(string btMac, byte[] message)
        {
            return Command("SendMessage", new JsonObject { ["btMac"] = btMac, ["data"] = ToBase64(message) });
        }

        public ErrorCode StartMessageListener()
        {
            return Command("StartMessageListener");
        }

        public ErrorCode StopMessageListener()
        {
            return Command("StopMessageListener");
        }

        //------------------------------------------------------------------------------ sessions

        public bool OpenSession()
        {
            // Only success counts here; the specific ErrorCode is dropped, and link failures give
            // false as well, because Command turns them into McfCoreError.
            return Command("OpenSession").Succeeded();
        }

        public ErrorCode CloseSession()
        {
            return Command("CloseSession");
        }

        public ErrorCode Disconnect(string btMac, ErrorCode error)
        {
            // The reason is sent as the ErrorCode's name, not its number.
            return Command("Disconnect", new JsonObject { ["btMac"] = btMac, ["reason"] = error.ToString() });
        }

        public ErrorCode RequestConnect(string btMac, int port, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            // A null policy is refused before anything is sent to the core.
            if (continuityNetworkPolicy == null)
            {
                return ErrorCode.SessionIllegalArgumentError;
            }

            // Wi-Fi interfaces are sent by enum name; a null list sends an empty "available"
            // array.
            JsonNode[] available = (continuityNetworkPolicy.AvailableWifiInterfaceList ?? new System.Collections.Generic.List<WifiNetworkInterface>())
                .Select(wifiInterface => (JsonNode)wifiInterface.ToString())
                .ToArray();
            return Command("RequestConnect", new JsonObject
            {
                ["btMac"] = btMac,
                ["port"] = port,
                ["policy"] = new JsonObject
                {
                    ["type"] = continuityNetworkPolicy.Type.ToString(),
                    ["topology"] = continuityNetworkPolicy.Topology.ToString(),
                    ["available"] = new JsonArray(available),
                    ["desired"] = continuityNetworkPolicy.DesiredConnectedWifiInterface.ToString()
                }
            });
        }

        public ErrorCode ResponseConnection(ResponseConnectionInfo responseInfo)
        {
            if (responseInfo == null)
            {
                return ErrorCode.SessionIllegalArgumentError;
            }

            // Status, network type and interface are cast to their enums and sent by name; a
            // numeric value with no named member goes out as its digits, since that is what
            // Enum.ToString gives for it.
            return Command("ResponseConnection", new JsonObject
            {
                ["btMac"] = responseInfo.DeviceBtMac,
                ["port"] = responseInfo.Port,
                ["status"] = ((ConnectionResponseStatus)responseInfo.Status).ToString(),
                ["networkType"] = ((NetworkType)responseInfo.NetworkType).ToString(),
                ["requiredWifiInterface"] = ((WifiNetworkInterface)responseInfo.RequiredWifiInterface).ToString()
            });
        }

        public ErrorCode AcquirePreConnection(string btMac)
        {
            return Command("AcquirePreConnection", new JsonObject { ["btMac"] = btMac });
        }

        public ErrorCode ReleasePreConnection(string btMac)
        {
            return Command("ReleasePreConnection", new JsonObject { ["btMac"] = btMac });
        }

        //------------------------------------------------------------------------------ events

        /// <summary>
        /// Raises the event the core pushed. A device that comes with it is added to the device map first, so that
        /// its id can be used at once (to answer a request, a message or an action).
        /// </summary>
        private void Raise(JsonObject e)
        {
            // An event without an "event" field gets a null name, which falls through to the
            // default branch and is logged as unknown.
            string name = e["event"]?.ToString();
            var deviceInfo = e["device"] as JsonObject;
            if (deviceInfo != null)
            {
                // With no DeviceHelper in the global context, the map update is skipped, and the
                // handlers still run.
                GlobalContext.Instance.DeviceHelper?.AddToDeviceMap(new[] { ToDevice(deviceInfo) });
            }

            string btMac = e["btMac"]?.ToString();
            // The device id is derived from the event's btMac; when btMac is absent, handlers get
            // an empty string as the id.
            string deviceId = string.IsNullOrEmpty(btMac) ? string.Empty : new MacAddress(btMac).ToDeviceId();
            // A missing or unrecognized result counts as UnknownError, so events that carry no
            // result, such as DeviceChanged, log UnknownError here.
            CoreResult result = ToEnum(e["result"], CoreResult.UnknownError);
            Logger.LogDebug($"Core event {name}: {result}");

            switch (name)
            {
                case "InitCompleted":
                    // When bgPermission is absent it is taken as Success.
                    InitCompleted?.Invoke(result, ToEnum(e["bgPermission"], CoreResult.Success));
                    break;
                case "ErrorOccurred":
                    ErrorOccurred?.Invoke(result);
                    break;
                case "SetResourceInfoStatus":
                    SetResourceInfoStatus?.Invoke(result);
                    break;
                case "AppActionChanged":
                    AppActionChanged?.Invoke(btMac, new ActionInfo
                    {
                        TargetAppId = (AppId)(e["targetAppId"]?.GetValue<int>() ?? 0),
                        ActionData = FromBase64(e["data"])
                    });
                    break;

                case "DiscoveryStatusChanged":
                    DiscoveryStatusChanged?.Invoke(result, ToEnum(e["bgPermission"], CoreResult.Success));
                    break;
                case "AdvertisementStatusChanged":
                    AdvertisementStatusChanged?.Invoke(result);
                    break;
                case "DeviceChanged":
                    DeviceChanged?.Invoke();
                    break;
                case "ApStatusChanged":
                    // Both flags default to false when the core leaves them out.
                    ApStatusChanged?.Invoke(deviceId, e["success"]?.GetValue<bool>() ?? false, e["sameAp"]?.GetValue<bool>() ?? false);
                    break;
                case "CheckVersionResult":
                    CheckVersionResult?.Invoke(deviceId, e["appVersion"]?.GetValue<long>() ?? 0, e["coreVersion"]?.GetValue<long>() ?? 0);
                    break;
                case "DiscoveryErrorOccurred":
                    discoveryErrorOccurred?.Invoke(result);
                    break;

                case "MessageSent":
                    MessageSent?.Invoke(e["messageId"]?.GetValue<int>() ?? 0, result);
                    break;
                case "MessageReceived":
                    // Handlers never get null data here: a missing or empty payload becomes an
                    // empty array.
                    MessageReceived?.Invoke(deviceId, FromBase64(e["data"]) ?? new byte[0]);
                    break;
                case "SimpleMessageErrorOccurred":
                    simpleMessageErrorOccurred?.Invoke(result);
                    break;

                case "ConnectionRequestReceived":
                    // With no "device" field the handler gets a null device; a missing policy
                    // becomes an empty object, which ToPolicy fills with its defaults (Wifi,
                    // OneOne, no interfaces, Any).
                    ConnectionRequestReceived?.Invoke(ToDevice(deviceInfo), ToPolicy(e["policy"] as JsonObject ?? new JsonObject()));
                    break;
                case "ResponseConnectionCompleted":
                    // The key is null when absent or empty; both completion events build their
                    // connection info the same way through ToConnectionInfo.
                    ResponseConnectionCompletedReceived?.Invoke(deviceId, FromBase64(e["key"]), ToConnectionInfo(e, result));
                    break;
                case "RequestConnectionCompleted":
                    RequestConnectionCompletedReceived?.Invoke(deviceId, FromBase64(e["key"]), ToConnectionInfo(e, result));
                    break;
                case "DeviceDisconnected":
                    // An absent or unrecognized reason becomes
                    // SessionDeviceDisconnectedByCoreUnknownReason.
                    DeviceDisconnected?.Invoke(deviceId, ToEnum(e["reason"], ErrorCode.SessionDeviceDisconnectedByCoreUnknownReason));
                    break;
                case "PreConnectionStatusChanged":
                    // Unlike the other session events, this one passes the raw btMac rather than
                    // the derived device id; appId defaults to 0, network type to Bluetooth and
                    // status to Disconnected.
                    PreConnectionStatusChanged?.Invoke(e["appId"]?.GetValue<int>() ?? 0, btMac,
                        ToEnum(e["networkType"], NetworkType.Bluetooth), ToEnum(e["status"], PreConnectionStatus.Disconnected));
                    break;
                case "SessionErrorOccurred":
                    SessionErrorOccurred?.Invoke(result);
                    break;

                default:
                    // Unknown events are only logged; the dispatch loop still acknowledges them
                    // when they ask for an ack.
                    Logger.LogWarn($"Unknown core event {name}");
                    break;
            }
        }

        private static Device ToDevice(JsonObject info)
        {
            if (info == null)
            {
                return null;
            }

            // The string converts to a MacAddress, so a missing btMac becomes an address built
            // from an empty string.
            MacAddress btMac = info["btMac"]?.ToString() ?? string.Empty;
            return new Device
            {
                DeviceId = btMac.ToDeviceId(),
                BtMac = btMac,
                DisplayName = info["name"]?.ToString() ?? string.Empty,
                DeviceType = ToEnum(info["type"], DeviceType.Unknown),
                ModelName = info["model"]?.ToString() ?? string.Empty,
                FrameVersionValue = info["frameVersion"]?.GetValue<int>() ?? 0,
                AppData = FromBase64(info["appData"]),
                Error = (int)ErrorCode.Success
            };
        }

        private static ContinuityNetworkPolicy ToPolicy(JsonObject policy)
        {
            // Unrecognized entries become Invalid rather than being dropped, so the list keeps the
            // core's length and order.
            var available = (policy["available"] as JsonArray ?? new JsonArray())
                .Select(wifiInterface => ToEnum(wifiInterface, WifiNetworkInterface.Invalid))
                .ToList();
            return new ContinuityNetworkPolicy(
                ToEnum(policy["type"], NetworkType.Wifi),
                ToEnum(policy["topology"], NetworkTopology.OneOne),
                available,
                ToEnum(policy["desired"], WifiNetworkInterface.Any))
            {
                RequiredWifiInterface = ToEnum(policy["required"], WifiNetworkInterface.Invalid)
            };
        }

        /// <summary>
        /// The other device's endpoint (its IP as the core sees it, its listening port), the answer and the Wi-Fi interface
        /// </summary>
        private static ConnectionInfoResponse ToConnectionInfo(JsonObject e, CoreResult result)
        {
            string ip = e["ip"]?.ToString();
            // When the ip field is absent or empty the endpoint is null; a missing port gives 0.
            IPEndPoint endPoint = string.IsNullOrEmpty(ip) ? null : new IPEndPoint(IPAddress.Parse(ip), e["port"]?.GetValue<int>() ?? 0);
            // A missing "accept" field counts as a refusal.
            return new ConnectionInfoResponse(endPoint, e["accept"]?.GetValue<bool>() ?? false, result)
            {
                SelectedWifiInterface = ToEnum(e["selectedWifiInterface"], WifiNetworkInterface.Invalid)
            };
        }
    }
}
