// Stand-in for the Quavilor MCF Core (the Continuity service, package QUAVILORELECTRONICSCoLtd.QuavilorContinuityService).
// It answers the SDK's JSON-lines protocol on TCP (127.0.0.1:45823 by default): every SDK process that connects is a
// device with its own generated Bluetooth MAC, and this program plays the radio between them (advertising, discovery,
// simple messages, resources, app actions) and brokers their sessions (requests, responses with fresh 32-byte keys,
// disconnections, pre-connections). Everything it answers comes from the state of the connected devices.
//
// Protocol, one JSON object a line:
//   SDK -> core   {"id":n,"method":"Name","args":{...}}     the call
//   core -> SDK   {"id":n,"result":"<CoreResult name>",...}  its answer
//   core -> SDK   {"event":"Name",...}                       a pushed event ("ack":k when the core waits for it)
//   SDK -> core   {"ack":k}                                  the event k was handled
//
// Settings (argument, else environment variable, else default):
//   --bind ADDR    MCF_CORE_BIND         127.0.0.1   the address to listen on (0.0.0.0 for network namespaces)
//   --port N       MCF_CORE_PORT         45823
//   --version V    MCF_CORE_VERSION      1.13.0.0    the core version reported (an older one tests ShouldUpdateCore)
//   --sep N        MCF_CORE_SEP_VERSION  150000      the SEP (One UI) version of the device-info resources
// Started with the launch argument "key.mcfcore.launch=mcfcore.launch" (as the SDK's StartAsync does) it logs to
// LocalState/Quavilor/MCFCore/Logs/McfCore.log instead of the console.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace McfCore
{
    internal static class Program
    {
        internal const string PackageName = "QUAVILORELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy";
        private const string ServiceLauncher = "com.quavilor.mcfcore.servicelauncher";
        private const string LaunchArgument = "key.mcfcore.launch=mcfcore.launch";

        private static readonly object logLock = new object();
        private static string logFile;

        private static int Main(string[] args)
        {
            string bind = Setting(args, "--bind", "MCF_CORE_BIND", "127.0.0.1");
            int port = int.Parse(Setting(args, "--port", "MCF_CORE_PORT", "45823"));
            Version version = Version.Parse(Setting(args, "--version", "MCF_CORE_VERSION", "1.13.0.0"));
            int sepVersion = int.Parse(Setting(args, "--sep", "MCF_CORE_SEP_VERSION", "150000"));

            // The package install this program stands in for: its folder, LocalState with the core's log folder, the launcher record
            string package = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", PackageName);
            string logs = Path.Combine(package, "LocalState", "Quavilor", "MCFCore", "Logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(package, ServiceLauncher), Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "mcfcore"));
            if (args.Contains(LaunchArgument))
            {
                logFile = Path.Combine(logs, "McfCore.log");
            }

            var listener = new TcpListener(IPAddress.Parse(bind), port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Log($"Cannot listen on {bind}:{port}: {e.Message}");
                return 1;
            }

            Log($"MCF Core stand-in {version} listening on {bind}:{port}");
            var core = new Core(version, sepVersion);
            while (true)
            {
                core.Join(listener.AcceptTcpClient());
            }
        }

        private static string Setting(string[] args, string option, string variable, string fallback)
        {
            int index = Array.IndexOf(args, option);
            if (index >= 0 && index + 1 < args.Length)
            {
                return args[index + 1];
            }

            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        internal static void Log(string message)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
            lock (logLock)
            {
                if (logFile == null)
                {
                    Console.WriteLine(line);
                }
                else
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
            }
        }
    }

    /// <summary>
    /// One SDK process connected to the core: a device
    /// </summary>
    internal sealed class Peer
    {
        private readonly StreamWriter writer;

        internal Peer(TcpClient client, string mac)
        {
            Client = client;
            Mac = mac;
            IPAddress address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            Ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
        }

        internal TcpClient Client { get; }
        internal IPAddress Ip { get; }
        internal string Mac { get; set; }

        internal bool Registered, Advertising, Discovering, FastDiscovering, ExtendedDiscovering, MessageListener, SessionOpen;
        internal int AppId, LastMessageId, ActionListener;
        internal string Name, Type, Packet;
        internal JsonObject App = new JsonObject();
        internal string[] FastTypes = new string[0];
        internal HashSet<string> Nearby = new HashSet<string>();
        internal readonly Dictionary<int, string> Resources = new Dictionary<int, string>();
        internal readonly Dictionary<int, JsonObject> WifiDirect = new Dictionary<int, JsonObject>();

        // Events for this device raised while it is being answered go out after the answer
        internal List<JsonObject> Deferred;

        internal void Send(JsonObject message)
        {
            try
            {
                lock (writer)
                {
                    writer.WriteLine(message.ToJsonString());
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // the reading side of this device sees the loss and removes it
            }
        }
    }

    internal sealed class Core
    {
        // The SDK's ResourceType numbers, the TYPE of a {"TYPE":n,"VALUE":v} resource
        private const int TypeBoolean = 1, TypeInt = 3, TypeLong = 4, TypeString = 6;
        private const int MessageSizeLimit = 20000;
        private const string Success = "Success";
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);

        // The event that tells a device a call of its failed (lookups and Initialize have none)
        private static readonly Dictionary<string, string> ErrorEvents = new (string Event, string Methods)[]
        {
            ("DiscoveryErrorOccurred", "StartAdvertisement StopAdvertisement StartDiscovery StartFastDiscovery StopDiscovery StartExtendedDiscovery StopExtendedDiscovery CheckApStatus CheckVersion"),
            ("SimpleMessageErrorOccurred", "SendMessage StartMessageListener StopMessageListener"),
            ("SessionErrorOccurred", "OpenSession CloseSession RequestConnect ResponseConnection Disconnect AcquirePreConnection ReleasePreConnection"),
            ("ErrorOccurred", "SetWifiDirectStatus RegisterAppActionListener InvokeAction StartNetworkInfoListener"),
        }.SelectMany(group => group.Methods.Split(' ').Select(method => (Method: method, group.Event))).ToDictionary(e => e.Method, e => e.Event);

        private sealed class Request
        {
            internal Peer From;
            internal int Port;
            internal string Selected;
        }

        private readonly object gate = new object();
        private readonly List<Peer> peers = new List<Peer>();
        private readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();
        private readonly HashSet<string> links = new HashSet<string>();
        private readonly HashSet<string> preConnections = new HashSet<string>();
        private readonly Dictionary<int, Action> acks = new Dictionary<int, Action>();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private readonly Version version;
        private readonly int sepVersion;
        private int lastAck;

        internal Core(Version version, int sepVersion)
        {
            this.version = version;
            this.sepVersion = sepVersion;
        }

        internal void Join(TcpClient client)
        {
            client.NoDelay = true;
            Peer peer;
            lock (gate)
            {
                peer = new Peer(client, NewMac());
                peers.Add(peer);
            }

            Program.Log($"{peer.Mac} connected from {peer.Ip}");
            new Thread(() => Serve(peer)) { IsBackground = true }.Start();
        }

        private void Serve(Peer peer)
        {
            try
            {
                var reader = new StreamReader(peer.Client.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (JsonNode.Parse(line) is JsonObject message)
                    {
                        Receive(peer, message);
                    }
                }
            }
            catch (Exception e)
            {
                Program.Log($"{peer.Mac}: {e.GetBaseException().Message}");
            }
            finally
            {
                lock (gate)
                {
                    if (peers.Remove(peer))
                    {
                        Withdraw(peer, "SessionDeviceDisconnectedByCoreUnknownReason");
                        Refresh();
                    }
                }

                peer.Client.Close();
                Program.Log($"{peer.Mac} left");
            }
        }

        private void Receive(Peer peer, JsonObject message)
        {
            lock (gate)
            {
                if (message["ack"] != null)
                {
                    RunAck(message["ack"].GetValue<int>());
                    return;
                }

                string method = message["method"]?.ToString() ?? string.Empty;
                var args = message["args"] as JsonObject ?? new JsonObject();
                var answer = new JsonObject { ["id"] = message["id"]?.GetValue<int>() ?? 0 };

                peer.Deferred = new List<JsonObject>();
                string result;
                try
                {
                    result = Handle(peer, method, args, answer);
                }
                catch (Exception e)
                {
                    Program.Log($"{peer.Mac} {method}: {e.Message}");
                    result = "Failure";
                }

                if (result != Success && ErrorEvents.TryGetValue(method, out string errorEvent))
                {
                    Push(peer, Event(errorEvent, result));
                }

                answer["result"] = result;
                peer.Send(answer);
                List<JsonObject> deferred = peer.Deferred;
                peer.Deferred = null;
                deferred.ForEach(peer.Send);

                if (method != "Ping" && method != "GetInfo")
                {
                    Program.Log($"{peer.Mac} {method} -> {result}");
                }
            }
        }

        private string Handle(Peer p, string method, JsonObject a, JsonObject answer)
        {
            switch (method)
            {
                case "Ping":
                    return Success;
                case "GetInfo":
                    answer["version"] = version.ToString();
                    answer["status"] = "Running";
                    return Success;
                case "Initialize":
                    return Initialize(p, a, answer);
            }

            if (!p.Registered)
            {
                return "InitializeUnavailableError";
            }

            Peer target = Find(MacOf(a));
            switch (method)
            {
                case "Deinitialize":
                    Withdraw(p, "SessionDeviceDisconnectedByRemotePeer");
                    Refresh();
                    return Success;

                // Advertisement and discovery
                case "StartAdvertisement":
                case "StopAdvertisement":
                    p.Advertising = method == "StartAdvertisement";
                    p.Packet = p.Advertising ? a["packet"]?.ToString() : null;
                    Push(p, Event("AdvertisementStatusChanged", Success));
                    Refresh();
                    return Success;
                case "StartDiscovery":
                case "StartFastDiscovery":
                case "StartExtendedDiscovery":
                case "StopDiscovery":
                case "StopExtendedDiscovery":
                    Discovery(p, method, a);
                    Push(p, Event("DiscoveryStatusChanged", Success, ("bgPermission", Success)));
                    Refresh();
                    return Success;
                case "GetNearbyDevices":
                    answer["devices"] = new JsonArray(Nearby(p).Select(o => (JsonNode)Info(o)).ToArray());
                    return Success;
                case "CheckApStatus":
                    Push(p, Event("ApStatusChanged", null, ("btMac", MacOf(a)), ("success", target != null),
                        ("sameAp", target != null && SameNetwork(p.Ip, target.Ip))));
                    return Success;
                case "CheckVersion":
                    if (target == null)
                    {
                        return "RemoteBluetoothDeviceNotFound";
                    }
                    Push(p, Event("CheckVersionResult", null, ("btMac", target.Mac),
                        ("appVersion", VersionCode(target.App["version"]?.ToString()) ?? 0), ("coreVersion", VersionCode(version.ToString()))));
                    return Success;
                case "GetFrameVersion":
                    if (target == null)
                    {
                        return "RemoteBluetoothDeviceNotFound";
                    }
                    answer["frameVersion"] = FrameVersion;
                    return Success;

                // Simple messages
                case "StartMessageListener":
                case "StopMessageListener":
                    p.MessageListener = method == "StartMessageListener";
                    return Success;
                case "SendMessage":
                    return SendMessage(p, target, a, answer);

                // Resources
                case "SetResourceInfo":
                    return SetResourceInfo(p, a);
                case "GetResourceInfo":
                    if (target == null)
                    {
                        return "ResourceDeviceNotFound";
                    }
                    int resourceId = a["resourceId"]?.GetValue<int>() ?? 0;
                    string value = target.Resources.TryGetValue(resourceId, out string stored) ? stored : OwnResource(target, resourceId);
                    if (value == null)
                    {
                        return "ResourceNotFound";
                    }
                    answer["value"] = value;
                    return Success;

                // Wi-Fi Direct status, network info, app actions
                case "SetWifiDirectStatus":
                    p.WifiDirect[p.AppId] = (JsonObject)a.DeepClone();
                    return Success;
                case "GetWifiDirectStatus":
                    if (p.WifiDirect.TryGetValue(a["appId"]?.GetValue<int>() ?? p.AppId, out JsonObject status))
                    {
                        foreach (var field in status)
                        {
                            answer[field.Key] = field.Value?.DeepClone();
                        }
                    }
                    return Success;
                case "StartNetworkInfoListener":
                    return Success;
                case "RegisterAppActionListener":
                    p.ActionListener = a["state"]?.GetValue<int>() ?? 0;
                    return Success;
                case "InvokeAction":
                    if (target == null)
                    {
                        return "RemoteBluetoothDeviceNotFound";
                    }
                    int targetAppId = a["targetAppId"]?.GetValue<int>() ?? 0;
                    if (target.ActionListener == 0 || target.AppId != targetAppId)
                    {
                        return "Failure";
                    }
                    Push(target, Event("AppActionChanged", null, ("btMac", p.Mac), ("device", Info(p)),
                        ("targetAppId", targetAppId), ("data", a["data"]?.ToString())));
                    return Success;

                // Sessions
                case "OpenSession":
                case "CloseSession":
                    p.SessionOpen = method == "OpenSession";
                    return Success;
                case "RequestConnect":
                    return RequestConnect(p, target, a);
                case "ResponseConnection":
                    return ResponseConnection(p, a);
                case "Disconnect":
                    Disconnect(p, MacOf(a), a["reason"]?.ToString());
                    return Success;
                case "AcquirePreConnection":
                case "ReleasePreConnection":
                    return PreConnection(p, target, method == "AcquirePreConnection");

                default:
                    return "UnSupportedApiRequested";
            }
        }

        private string Initialize(Peer p, JsonObject a, JsonObject answer)
        {
            if (a["appId"] == null)
            {
                Push(p, Event("InitCompleted", "InitializeIllegalArgumentError", ("bgPermission", Success)));
                return "InitializeIllegalArgumentError";
            }

            // A device that comes back (recovery, a new Initialize) keeps its MAC; a link of its that is still here is stale
            string requested = MacOf(a);
            if (!p.Registered && requested != null && requested != p.Mac)
            {
                Peer stale = peers.FirstOrDefault(o => o.Mac == requested);
                if (stale != null)
                {
                    Withdraw(stale, "SessionDeviceDisconnectedByCoreNetworkError");
                    peers.Remove(stale);
                    stale.Client.Close();
                }
                p.Mac = requested;
            }

            p.AppId = a["appId"].GetValue<int>();
            p.App = a["app"] as JsonObject != null ? (JsonObject)a["app"].DeepClone() : new JsonObject();
            p.Name = a["name"]?.ToString() ?? string.Empty;
            p.Type = a["type"]?.ToString() ?? "Pc";
            p.Registered = true;

            answer["btMac"] = p.Mac;
            answer["version"] = version.ToString();
            answer["status"] = "Running";
            Push(p, Event("InitCompleted", Success, ("bgPermission", Success)));
            Program.Log($"{p.Mac} is app {p.AppId} ({p.App["name"]} {p.App["version"]}), SDK {a["sdkVersion"]}");
            return Success;
        }

        // ---------------------------------------------------------------- radio

        private static void Discovery(Peer p, string method, JsonObject a)
        {
            switch (method)
            {
                case "StartDiscovery":
                    p.Discovering = true;
                    break;
                case "StartFastDiscovery":
                    p.FastDiscovering = true;
                    p.FastTypes = (a["types"] as JsonArray)?.Select(t => t?.ToString()).ToArray() ?? new string[0];
                    break;
                case "StartExtendedDiscovery":
                    p.ExtendedDiscovering = true;
                    break;
                case "StopDiscovery":
                    p.Discovering = p.FastDiscovering = false;
                    break;
                case "StopExtendedDiscovery":
                    p.ExtendedDiscovering = false;
                    break;
            }
        }

        // The advertising devices a discovering device finds (fast discovery only finds the device types it asked for)
        private IEnumerable<Peer> Nearby(Peer p)
        {
            return peers.Where(o => o != p && o.Registered && o.Advertising &&
                (p.Discovering || p.ExtendedDiscovering || (p.FastDiscovering && (p.FastTypes.Length == 0 || p.FastTypes.Contains(o.Type)))));
        }

        // DeviceChanged to every device whose nearby devices (or their advertised packets) changed
        private void Refresh()
        {
            foreach (Peer p in peers.Where(o => o.Registered))
            {
                var now = new HashSet<string>(Nearby(p).Select(o => o.Mac + "/" + o.Packet));
                if (!now.SetEquals(p.Nearby))
                {
                    p.Nearby = now;
                    Push(p, Event("DeviceChanged"));
                }
            }
        }

        private byte FrameVersion => (byte)(version >= new Version(1, 8, 2) ? 2 : 1);

        private JsonObject Info(Peer o)
        {
            return new JsonObject
            {
                ["btMac"] = o.Mac,
                ["name"] = o.Name,
                ["type"] = o.Type,
                ["frameVersion"] = FrameVersion,
                ["appData"] = o.Packet,
            };
        }

        private string SendMessage(Peer p, Peer target, JsonObject a, JsonObject answer)
        {
            string data = a["data"]?.ToString();
            if (string.IsNullOrEmpty(data) || MacOf(a) == null)
            {
                return "SimpleMessageIllegalArgumentError";
            }
            if (Convert.FromBase64String(data).Length > MessageSizeLimit)
            {
                return "SimpleMessageSizeLimitExceededError";
            }
            if (target == null)
            {
                return "RemoteBluetoothDeviceNotFound";
            }

            int messageId = ++p.LastMessageId;
            answer["messageId"] = messageId;
            if (target.MessageListener)
            {
                Push(target, Event("MessageReceived", null, ("btMac", p.Mac), ("device", Info(p)), ("data", data)));
            }
            Push(p, Event("MessageSent", target.MessageListener ? Success : "SimpleMessageUnavailableError", ("messageId", messageId)));
            return Success;
        }

        private static string SetResourceInfo(Peer p, JsonObject a)
        {
            int resourceId = a["resourceId"]?.GetValue<int>() ?? 0;
            string value = a["value"]?.ToString();
            string result = resourceId <= 0 ? "ResourceInvalidID" : IsResource(value) ? Success : "ResourceInvalidData";
            if (result == Success)
            {
                p.Resources[resourceId] = value;
            }
            Push(p, Event("SetResourceInfoStatus", result));
            return result;
        }

        private static bool IsResource(string value)
        {
            try
            {
                return value != null && JsonNode.Parse(value) is JsonObject resource && resource["TYPE"] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The core's own resources about a device: DeviceInfo profile (1) and the device's app in the Application profile (3)
        private string OwnResource(Peer t, int id)
        {
            int profile = id >> 24, cluster = (id >> 16) & 0xFF, set = (id >> 8) & 0xFF, attribute = id & 0xFF;
            if (set != 0)
            {
                return null;
            }

            bool extendedBle = version >= new Version(1, 8, 2);
            switch ((profile, cluster, attribute))
            {
                case (1, 1, 2): return Resource(TypeString, t.Type);                           // device type
                case (1, 2, 1): return Resource(TypeInt, sepVersion);                          // SEP version
                case (1, 2, 2): return Resource(TypeLong, VersionCode(version.ToString()));    // MCF version
                case (1, 3, 1): return Resource(TypeString, t.Mac);                            // Bluetooth MAC
                case (1, 3, 3): return Resource(TypeBoolean, extendedBle);                     // extended BLE support
                case (1, 5, 1): return Resource(TypeBoolean, extendedBle);                     // extended BLE advertising
                case (1, 5, 2): return Resource(TypeBoolean, true);                            // instant (simple) messages
                case (1, 5, 3): return Resource(TypeBoolean, version >= new Version(1, 3, 6)); // 1:N sessions
                case (1, 5, 4): return Resource(TypeBoolean, version >= new Version(1, 6, 10));// AP switching
                case (1, 5, 5): return Resource(TypeBoolean, extendedBle);                     // extended BLE scan
                case (1, 5, 6): return Resource(TypeBoolean, false);                           // CDCP: this stand-in has none
            }

            if (profile == 3 && cluster == t.AppId)
            {
                switch (attribute)
                {
                    case 1: return Resource(TypeString, t.App["name"]?.ToString());
                    case 2: return Resource(TypeString, t.App["packageFamilyName"]?.ToString());
                    case 3:
                        long? code = VersionCode(t.App["version"]?.ToString());
                        return code == null ? null : Resource(TypeLong, code.Value);
                }
            }
            return null;
        }

        private static string Resource(int type, JsonNode value)
        {
            return new JsonObject { ["TYPE"] = type, ["VALUE"] = value }.ToJsonString();
        }

        // A version as one number: "1.12.4.0" -> 1012004000 (a plain number stays as it is)
        private static long? VersionCode(string text)
        {
            if (long.TryParse(text, out long number))
            {
                return number;
            }
            if (!Version.TryParse(text, out Version v))
            {
                return null;
            }
            return ((v.Major * 1000L + v.Minor) * 1000L + Math.Max(v.Build, 0)) * 1000L + Math.Max(v.Revision, 0);
        }

        private static bool SameNetwork(IPAddress a, IPAddress b)
        {
            byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes();
            return x.Length == 4 && y.Length == 4 ? x.Take(3).SequenceEqual(y.Take(3)) : a.Equals(b);
        }

        // ---------------------------------------------------------------- sessions

        private string RequestConnect(Peer p, Peer target, JsonObject a)
        {
            int port = a["port"]?.GetValue<int>() ?? 0;
            if (port <= 0 || port > 65535)
            {
                return "WrongPortRangeRequested";
            }

            string reject = !p.SessionOpen ? "SessionNotCreated"
                : target == null ? "ResponseRejectDeviceNotFound"
                : target == p ? "ResponseRejectNotConnectable"
                : !target.SessionOpen ? "ResponseRejectNoSession"
                : links.Contains(Pair(p.Mac, target.Mac)) ? "ResponseRejectAlreadyConnected"
                : null;
            if (reject != null)
            {
                Push(p, Event("RequestConnectionCompleted", reject, ("btMac", MacOf(a)), ("accept", false)));
                return Success;
            }

            // The Wi-Fi interface: the first one the requester makes available, given to the target as its required one
            var policy = a["policy"] as JsonObject != null ? (JsonObject)a["policy"].DeepClone() : new JsonObject();
            string selected = (policy["available"] as JsonArray)?.FirstOrDefault()?.ToString() ?? "Invalid";
            policy["required"] = selected;
            requests[p.Mac + ">" + target.Mac] = new Request { From = p, Port = port, Selected = selected };
            Push(target, Event("ConnectionRequestReceived", null, ("btMac", p.Mac), ("device", Info(p)), ("policy", policy)));
            return Success;
        }

        private string ResponseConnection(Peer p, JsonObject a)
        {
            string key = MacOf(a) + ">" + p.Mac;
            if (!requests.TryGetValue(key, out Request request))
            {
                return "WrongBTMacRequested";
            }

            requests.Remove(key);
            Peer from = request.From;
            if (!from.Registered || !peers.Contains(from))
            {
                return "ResponseRejectDeviceNotFound";
            }

            int port = a["port"]?.GetValue<int>() ?? 0;
            bool accept = a["status"]?.ToString() == "Accept";
            if (!accept || port <= 0 || port > 65535)
            {
                Push(from, Event("RequestConnectionCompleted", accept ? "ResponseRejectNotConnectable" : "ResponseRejectNoInformation",
                    ("btMac", p.Mac), ("accept", false)));
                return accept ? "WrongPortRangeRequested" : Success;
            }

            var sessionKey = new byte[32];
            random.GetBytes(sessionKey);
            string sessionKeyText = Convert.ToBase64String(sessionKey);
            string selected = a["requiredWifiInterface"]?.ToString();
            selected = string.IsNullOrEmpty(selected) ? request.Selected : selected;
            links.Add(Pair(from.Mac, p.Mac));

            // The responder learns the key and the requester's endpoint first; the requester is told to connect once
            // the responder has handled that (its ack), or after AckTimeout
            int ack = ++lastAck;
            acks[ack] = () => Push(from, Event("RequestConnectionCompleted", Success, ("btMac", p.Mac), ("ip", p.Ip.ToString()),
                ("port", port), ("key", sessionKeyText), ("accept", true), ("selectedWifiInterface", selected)));
            Push(p, Event("ResponseConnectionCompleted", Success, ("btMac", from.Mac), ("ip", from.Ip.ToString()),
                ("port", request.Port), ("key", sessionKeyText), ("accept", true), ("selectedWifiInterface", selected), ("ack", ack)));
            Task.Delay(AckTimeout).ContinueWith(_ =>
            {
                lock (gate)
                {
                    RunAck(ack);
                }
            });
            return Success;
        }

        private void RunAck(int ack)
        {
            if (acks.TryGetValue(ack, out Action action))
            {
                acks.Remove(ack);
                action();
            }
        }

        private void Disconnect(Peer p, string mac, string reason)
        {
            requests.Remove(p.Mac + ">" + mac);
            requests.Remove(mac + ">" + p.Mac);
            if (mac != null && links.Remove(Pair(p.Mac, mac)))
            {
                Peer other = Find(mac);
                if (other != null)
                {
                    Push(other, Event("DeviceDisconnected", null, ("btMac", p.Mac), ("reason", reason)));
                }
            }
        }

        private string PreConnection(Peer p, Peer target, bool acquire)
        {
            if (target == null)
            {
                return "RemoteBluetoothDeviceNotFound";
            }

            string pair = Pair(p.Mac, target.Mac);
            // an acquire is always answered; a release only when there was a pre-connection
            if (acquire ? preConnections.Add(pair) || true : preConnections.Remove(pair))
            {
                string status = acquire ? "Connected" : "Disconnected";
                Push(p, PreConnectionEvent(p, target, status));
                Push(target, PreConnectionEvent(target, p, status));
            }
            return Success;
        }

        private static JsonObject PreConnectionEvent(Peer to, Peer other, string status)
        {
            return Event("PreConnectionStatusChanged", null, ("appId", to.AppId), ("btMac", other.Mac), ("networkType", "Bluetooth"), ("status", status));
        }

        // A device that leaves (Deinitialize, or its link closed): its radio stops, its sessions end for the others
        private void Withdraw(Peer p, string reason)
        {
            foreach (string pair in links.Where(l => l.Split('|').Contains(p.Mac)).ToList())
            {
                Disconnect(p, pair.Split('|').First(m => m != p.Mac), reason);
            }
            foreach (string pair in preConnections.Where(l => l.Split('|').Contains(p.Mac)).ToList())
            {
                preConnections.Remove(pair);
                Peer other = Find(pair.Split('|').First(m => m != p.Mac));
                if (other != null)
                {
                    Push(other, PreConnectionEvent(other, p, "Disconnected"));
                }
            }
            foreach (string request in requests.Keys.Where(k => k.Split('>').Contains(p.Mac)).ToList())
            {
                requests.Remove(request);
            }

            p.Registered = p.Advertising = p.Discovering = p.FastDiscovering = p.ExtendedDiscovering = false;
            p.MessageListener = p.SessionOpen = false;
            p.ActionListener = 0;
            p.Nearby.Clear();
        }

        // ---------------------------------------------------------------- helpers

        private Peer Find(string mac)
        {
            return mac == null ? null : peers.FirstOrDefault(o => o.Registered && o.Mac == mac);
        }

        private static string MacOf(JsonObject a)
        {
            return a["btMac"]?.ToString().ToUpperInvariant();
        }

        private static string Pair(string a, string b)
        {
            return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        }

        private string NewMac()
        {
            var bytes = new byte[6];
            string mac;
            do
            {
                random.GetBytes(bytes);
                bytes[0] &= 0xFE;
                mac = BitConverter.ToString(bytes).Replace('-', ':');
            }
            while (peers.Any(o => o.Mac == mac));
            return mac;
        }

        private static JsonObject Event(string name, string result = null, params (string Key, JsonNode Value)[] fields)
        {
            var message = new JsonObject { ["event"] = name };
            if (result != null)
            {
                message["result"] = result;
            }
            foreach (var (key, value) in fields)
            {
                message[key] = value;
            }
            return message;
        }

        private static void Push(Peer to, JsonObject message)
        {
            if (to.Deferred != null)
            {
                to.Deferred.Add(message);
            }
            else
            {
                to.Send(message);
            }
        }
    }
}
