/*
 * Wraps one Bluetooth MAC address as a one-key JSON object; FromJson and ToJson share the key so
 * the two round-trip.
 */
using System.Text.Json.Nodes;
using McfSdkLib.Extensions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class StartConnection : IPeer
    {
        private const string BLUETOOTH_MAC_ADDRESS_KEY = "BM";
        /// <summary>
        /// May be null; ToJson then stores a null node under the key rather than leaving it out.
        /// </summary>
        public string? BluetoothMacAddress { get; set; }

        internal static StartConnection FromJson(JsonNode startConnectionJson)
        {
            var json = startConnectionJson.AsObject();
            return new StartConnection()
            {
                BluetoothMacAddress = json.GetString(BLUETOOTH_MAC_ADDRESS_KEY)
            };
        }

        internal JsonObject ToJson()
        {
            return new JsonObject
            {
                [BLUETOOTH_MAC_ADDRESS_KEY] = JsonValue.Create(BluetoothMacAddress)
            };
        }
    }
}
