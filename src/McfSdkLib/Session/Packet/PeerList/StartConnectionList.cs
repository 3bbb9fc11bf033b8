/*
 * Maps start-connection entries to and from a JSON array under their own list key, in the same way
 * the peer list does.
 */
using System.Linq;
using System.Text.Json.Nodes;
using McfSdkLib.Extensions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class StartConnectionList
    {
        private const string START_CONNECTION_LIST_KEY = "SCL";

        public static string Key => START_CONNECTION_LIST_KEY;

        internal static StartConnection[] FromJson(JsonObject json)
        {
            // Each element becomes one StartConnection, in array order.
            return json.GetArray(START_CONNECTION_LIST_KEY).Select(i => StartConnection.FromJson(i)).ToArray();
        }
        
        internal static JsonArray ToJson(StartConnection[] startConnections)
        {
            var array = new JsonArray();
            // A null array throws here.
            foreach (var connection in startConnections)
                array.Add(connection.ToJson());
            return array;
        }
    }
}
