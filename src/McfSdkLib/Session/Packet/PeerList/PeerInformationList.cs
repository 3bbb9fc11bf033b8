/*
 * Maps an array of peers to and from a JSON array stored under the peer-list key, so packet
 * classes can add or read the list through Key without spelling it.
 */
using System.Linq;
using System.Text.Json.Nodes;
using McfSdkLib.Extensions;

namespace McfSdkLib.Session.Packet.PeerList
{
    internal class PeerInformationList
    {
        private const string PEER_INFORMATION_LIST_KEY = "PIL";

        public static string Key => PEER_INFORMATION_LIST_KEY;
        
        internal static PeerInformation[] FromJson(JsonObject json)
        {
            // Elements are parsed in order, one PeerInformation each.
            return json.GetArray(PEER_INFORMATION_LIST_KEY).Select(i => PeerInformation.FromJson(i)).ToArray();
        }
        
        internal static JsonArray ToJson(PeerInformation[] peerInformations)
        {
            var array = new JsonArray();
            // A null array throws here, since foreach cannot enumerate null.
            foreach (var information in peerInformations)
                array.Add(information.ToJson());
            return array;
        }
    }
}
