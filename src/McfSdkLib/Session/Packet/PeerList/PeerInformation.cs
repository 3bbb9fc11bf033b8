/*
 * Describes one peer as eight fields stored in a JSON object under short keys. FromJson and ToJson
 * use the same key for each field, so an object written by one side reads back on the other.
 * GetDevice turns this wire form into the library's Device model, deriving the device id from the
 * Bluetooth MAC address.
 */
using System.Text.Json.Nodes;
using McfSdkLib.Extensions;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class PeerInformation : IPeer
    {
        /// <summary>
        /// These constants are the wire names shared by FromJson and ToJson; changing one changes
        /// the format for both directions.
        /// </summary>
        private const string BLUETOOTH_MAC_ADDRESS_KEY = "BM";
        private const string IP_KEY = "IP";
        private const string TCP_PORT_KEY = "TP";
        private const string SESSION_KEY_KEY = "SK";
        private const string DEVICE_NAME_KEY = "DN";
        private const string DEVICE_TYPE_KEY = "DT";
        private const string MODEL_NAME_KEY = "MN";
        private const string MODEL_CODE_KEY = "MC";

        public string BluetoothMacAddress { get; set; } = null!;
        public string DeviceName { get; set; } = null!;
        public int DeviceType { get; set; }
        public string Ip { get; set; } = null!;
        public string ModelName { get; set; } = null!;
        public string ModelCode { get; set; } = null!;
        public string SessionKey { get; set; } = null!;
        public int TcpPort { get; set; }

        internal static PeerInformation FromJson(JsonNode peerInformationJson)
        {
            var json = peerInformationJson.AsObject();
            // Strings come from GetString and numbers from GetNumber, with port and device type
            // narrowed to int by cast.
            return new PeerInformation()
            {
                BluetoothMacAddress = json.GetString(BLUETOOTH_MAC_ADDRESS_KEY),
                Ip = json.GetString(IP_KEY),
                TcpPort = (int)json.GetNumber(TCP_PORT_KEY),
                SessionKey = json.GetString(SESSION_KEY_KEY),
                DeviceName = json.GetString(DEVICE_NAME_KEY),
                DeviceType = (int)json.GetNumber(DEVICE_TYPE_KEY),
                ModelName = json.GetString(MODEL_NAME_KEY),
                ModelCode = json.GetString(MODEL_CODE_KEY)
            };
        }

        internal JsonObject ToJson()
        {
            return new JsonObject
            {
                [BLUETOOTH_MAC_ADDRESS_KEY] = JsonValue.Create(BluetoothMacAddress),
                [IP_KEY] = JsonValue.Create(Ip),
                [TCP_PORT_KEY] = JsonValue.Create(TcpPort),
                [SESSION_KEY_KEY] = JsonValue.Create(SessionKey),
                [DEVICE_NAME_KEY] = JsonValue.Create(DeviceName),
                [DEVICE_TYPE_KEY] = JsonValue.Create(DeviceType),
                [MODEL_NAME_KEY] = JsonValue.Create(ModelName),
                [MODEL_CODE_KEY] = JsonValue.Create(ModelCode)
            };
        }

        internal Device GetDevice()
        {
            // Only identity fields are copied; Ip, TcpPort and SessionKey stay on this object. The
            // int DeviceType is cast to the enum with no range check, so an unknown number passes
            // through as an undefined enum value, and Error is always set to success.
            return new Device()
            {
                DeviceId = new MacAddress(BluetoothMacAddress).ToDeviceId(),
                BtMac = BluetoothMacAddress,
                DeviceType = (DeviceType)DeviceType,
                DisplayName = DeviceName,
                ModelName = ModelName,
                ModelCode = ModelCode,
                Error = (int)ErrorCode.Success
            };
        }
    }
}
