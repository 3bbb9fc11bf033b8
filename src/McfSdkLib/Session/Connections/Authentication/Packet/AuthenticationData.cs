/*
 * Holds the connection parameters that both peers exchange during authentication, and maps them to
 * and from short JSON keys. Two properties normalize their input: the encryption value is capped
 * at 1, and a topology of 0 becomes the default 21. FromJson and both constructors assign through
 * these setters, so values received from a peer are normalized the same way.
 */
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Encryptions;
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Connections.Authentication.Packet
{
    internal class AuthenticationData
    {
        private const string LOCAL_UDP_PORT_KEY = "LUP";
        private const string TRAFFIC_TYPE_KEY = "TT";
        private const string DATA_TYPE_KEY = "DT";
        private const string ENCRYPTION_TYPE_KEY = "ET";
        private const string SUPPORTED_TOPOLOGY_KEY = "ST";
        private const int DEFAULT_SUPPORTED_TOPOLOGY = 21;

        private int encryptionTypeValue;
        private int supportedTopologyValue;

        internal AuthenticationData()
        {
            // The parameterless form sets encryption to 0 and topology to 21, and leaves port,
            // traffic type and data type at 0.
            EncryptionTypeValue = 0;
            SupportedTopologyValue = DEFAULT_SUPPORTED_TOPOLOGY;
        }

        public AuthenticationData(int dataType, int udpListenerPort, int trafficType, int encryptionType, int supportedTopology)
        {
            DataType = dataType;
            TrafficType = trafficType;
            LocalUdpPort = udpListenerPort;
            EncryptionTypeValue = encryptionType;
            SupportedTopologyValue = supportedTopology;
        }

        internal int LocalUdpPort { get; set; }
        internal int TrafficType { get; set; }
        internal int DataType { get; set; }
        internal int EncryptionTypeValue
        {
            get => encryptionTypeValue;
            // Caps the value at 1: 3 becomes 1 and 0 stays 0, while a negative value passes
            // through unchanged.
            set => encryptionTypeValue = Math.Min(value, 1);
        }
        internal int SupportedTopologyValue 
        {
            get => supportedTopologyValue;
            // Zero counts as unset and is replaced, so 0 becomes 21 while 5 stays 5.
            set => supportedTopologyValue = value == 0 ?
                DEFAULT_SUPPORTED_TOPOLOGY : value;
        }
        /// <summary>
        /// These are plain casts, so an int with no matching enum member still casts without an
        /// error.
        /// </summary>
        internal EncryptionType EncryptionType => (EncryptionType)EncryptionTypeValue;
        internal NetworkTopology SupportedTopology => (NetworkTopology)SupportedTopologyValue;

        public override string ToString()
        {
            StringBuilder content = new StringBuilder();

            content.Append($"{LOCAL_UDP_PORT_KEY}: {LocalUdpPort}, ");
            content.Append($"{TRAFFIC_TYPE_KEY}: {TrafficType}, ");
            content.Append($"{DATA_TYPE_KEY}: {DataType}, ");
            content.Append($"{ENCRYPTION_TYPE_KEY}: {EncryptionType} ({EncryptionTypeValue}), ");
            content.Append($"{SUPPORTED_TOPOLOGY_KEY}: {SupportedTopology} ({supportedTopologyValue})");

            return content.ToString();
        }

        internal static AuthenticationData FromJson(JsonObject json)
        {
            // The object initializer runs after the constructor, so the normalizing setters still
            // apply. Every key must be present, because a missing key gives a null node and
            // GetValue then throws.
            AuthenticationData authData = new AuthenticationData
            {
                LocalUdpPort = json[LOCAL_UDP_PORT_KEY].GetValue<int>(),
                TrafficType = json[TRAFFIC_TYPE_KEY].GetValue<int>(),
                DataType = json[DATA_TYPE_KEY].GetValue<int>(),
                EncryptionTypeValue = json[ENCRYPTION_TYPE_KEY].GetValue<int>(),
                SupportedTopologyValue = json[SUPPORTED_TOPOLOGY_KEY].GetValue<int>()
            };

            Logging.Logger.LogDebug($"AuthenticationData => {authData}");

            return authData;
        }

        internal void ToJson(ref JsonObject jsonObj)
        {
            Logging.Logger.LogDebug($"AuthenticationData => {this}");

            // JsonObject.Add throws on a duplicate key. Calling ToJson twice on the same object,
            // or on an object that already holds these keys, therefore fails.
            jsonObj.Add(LOCAL_UDP_PORT_KEY, LocalUdpPort);
            jsonObj.Add(TRAFFIC_TYPE_KEY, TrafficType);
            jsonObj.Add(DATA_TYPE_KEY, DataType);
            jsonObj.Add(ENCRYPTION_TYPE_KEY, EncryptionTypeValue);
            jsonObj.Add(SUPPORTED_TOPOLOGY_KEY, SupportedTopologyValue);
        }
    }
}
