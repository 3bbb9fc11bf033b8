/*
 * Runs one host and two guests as SDK processes, each in its own Linux network namespace bridged
 * to the core's address. It checks star connects, peer-list propagation, disconnects and refusals.
 * Shell creates and removes the namespaces through bash. Run sends a text command to a device and
 * waits within 20 seconds for all expected line prefixes. Meet opens every session and has the
 * guests advertise before the host discovers. The network is removed both before creation and in
 * finally, so leftovers from a failed run do not break the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace McfSdkLib.Tests
{
    /// <summary>
    /// Job 18: a host with two guests in the star topology, three SDK processes through the stand-in core.
    /// </summary>
    public class StarTopologyTests
    {
        // One IP a device (ConnectionManager tells peers apart by IP): network namespaces mcfstar-a, -b, -c (10.46.103.2-4),
        // each joined by a veth pair to the bridge mcfstar-br in this namespace (10.46.103.1, where the core listens)
        private const string Hub = "10.46.103.1";

        private const string CreateNetwork =
            "set -e; ip link add mcfstar-br type bridge; ip addr add " + Hub + "/24 dev mcfstar-br; ip link set mcfstar-br up; n=1; " +
            "for d in a b c; do n=$((n+1)); ip netns add mcfstar-$d; ip link add mcfstar-$d type veth peer name eth0 netns mcfstar-$d; " +
            "ip link set mcfstar-$d master mcfstar-br up; ip -n mcfstar-$d addr add 10.46.103.$n/24 dev eth0; " +
            "ip -n mcfstar-$d link set eth0 up; ip -n mcfstar-$d link set lo up; done";

        /// <summary>
        /// Errors are discarded and the script ends with true, so it exits 0 even when nothing is
        /// left to remove, as Shell requires.
        /// </summary>
        private const string RemoveNetwork = "for d in a b c; do ip link del mcfstar-$d; ip netns del mcfstar-$d; done 2>/dev/null; ip link del mcfstar-br 2>/dev/null; true";

        private static void Shell(string script)
        {
            // The script is wrapped in double quotes, so it must contain none of its own. Only
            // standard error is redirected.
            var info = new ProcessStartInfo("bash", $"-c \"{script}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Standard error is read to the end before WaitForExit. A nonzero exit code then
                // fails the assertion, with that text as the message.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
        }

        /// <summary>Sends a command and waits for every line starting with one of the prefixes, in any order.</summary>
        private static void Run(Device device, string command, params string[] prefixes)
        {
            // An empty command sends nothing, so Expect only waits for lines.
            if (command.Length > 0)
            {
                device.Send(command);
            }
            var left = prefixes.ToList();
            var seen = new List<string>();
            DateTime end = DateTime.Now.AddSeconds(20);
            try
            {
                while (left.Any())
                {
                    // Each read waits for the seconds left until the shared 20 second deadline,
                    // but never less than 1, so a nearly spent deadline still allows one read.
                    string line = device.Expect("", Math.Max(1, (int)(end - DateTime.Now).TotalSeconds));
                    seen.Add(line);
                    // A line removes every pending prefix it starts with, so one line can satisfy
                    // duplicate prefixes. Lines matching none are kept only for the error message.
                    left.RemoveAll(line.StartsWith);
                }
            }
            catch (TimeoutException)
            {
                // Rethrows the timeout with the command, the prefixes still unmatched and every
                // line seen, joined by " | ".
                throw new TimeoutException($"after '{command}', no line starting with '{string.Join("', '", left)}' in: {string.Join(" | ", seen)}");
            }
        }

        private static void Expect(Device device, params string[] prefixes) => Run(device, "", prefixes);

        /// <summary>Opens the sessions; the guests advertise, the host discovers them.</summary>
        private static (string, string, string) Meet(Device host, Device b, Device c)
        {
            foreach (Device device in new[] { host, b, c })
            {
                Run(device, "session", "session Success");
            }
            Run(b, "advertise", "advertise Success");
            Run(c, "advertise", "advertise Success");
            Run(host, "discover", "discover Success");
            return (host.Id, b.Id, c.Id);
        }

        [Fact]
        public void GuestsConnectEachOtherLeaveThroughThePeerListAndDropEachOtherWithTheHost()
        {
            Shell(RemoveNetwork);
            Shell(CreateNetwork);
            Device core = null, a = null, b = null, c = null;
            try
            {
                // The core binds the bridge address. Each peer runs inside its own namespace with
                // MCF_CORE_HOST pointing there, so the three devices have distinct IPs.
                core = Device.StartCore($"--bind {Hub}");
                a = Device.StartPeer($"ip netns exec mcfstar-a env MCF_CORE_HOST={Hub}");
                b = Device.StartPeer($"ip netns exec mcfstar-b env MCF_CORE_HOST={Hub}");
                c = Device.StartPeer($"ip netns exec mcfstar-c env MCF_CORE_HOST={Hub}");
                // Device a acts as the host, and b and c as the guests.
                var (ida, idb, idc) = Meet(a, b, c);

                Run(a, $"connect {idb} star", "connect Success", $"peer {idb} Connected");
                Expect(b, $"request {ida} Star", $"peer {ida} Connected");
                // A plain connect, without star, to another device beside a star connection is
                // refused with SessionTopologyMismatchError.
                Run(a, $"connect {idc}", "connect SessionTopologyMismatchError");

                // The second guest: the host's peer list connects the guests to each other
                Run(a, $"connect {idc} star", "connect Success", $"peer {idc} Connected");
                Expect(c, $"peer {ida} Connected", $"peer {idb} Connected");
                Expect(b, $"peer {idc} Connected");
                Run(b, $"send {idc} low from-b", "send Success");
                Expect(c, $"message {idb} from-b");

                // C leaves the host: B learns it from the host's next peer list, C drops B with its host
                Run(c, $"disconnect {ida}", "disconnect Success", $"peer {ida} Disconnected", $"peer {idb} Disconnected");
                Expect(a, $"peer {idc} Disconnected");
                Expect(b, $"peer {idc} Disconnected SessionDisconnectedByPeer");

                // C comes back, then the host leaves: the guests drop each other
                Run(a, $"connect {idc} star", "connect Success", $"peer {idc} Connected");
                Expect(c, $"peer {ida} Connected", $"peer {idb} Connected");
                Expect(b, $"peer {idc} Connected");
                Run(b, $"send {idc} low again", "send Success");
                Expect(c, $"message {idb} again");
                Run(a, "finalize", "finalize Success");
                Expect(b, $"peer {ida} Disconnected", $"peer {idc} Disconnected");
                Expect(c, $"peer {ida} Disconnected", $"peer {idb} Disconnected");
            }
            finally
            {
                // Peers are disposed first and the core last. Null entries left by a failed start
                // are skipped.
                foreach (Device device in new[] { a, b, c, core })
                {
                    device?.Dispose();
                }
                Shell(RemoveNetwork);
            }
        }

        [Fact]
        public void StarConnectIsRefusedNextToAOneToOneConnectionAndByACoreOlderThan1_3_6()
        {
            // The core reports version 1.3.5.0. A star connect is refused first while a one-to-one
            // link to B exists, then with SessionCoreNotSupport1ToNConnection once that link is
            // gone.
            using (Device.StartCore("--version 1.3.5.0"))
            using (Device a = Device.StartPeer(), b = Device.StartPeer(), c = Device.StartPeer())
            {
                var (ida, idb, idc) = Meet(a, b, c);
                Run(a, $"connect {idb}", "connect Success", $"peer {idb} Connected");
                Expect(b, $"peer {ida} Connected");
                Run(a, $"connect {idc} star", "connect SessionUnableToConnectWithMultipleDevicesError");
                Run(a, $"disconnect {idb}", "disconnect Success");
                Run(a, $"connect {idc} star", "connect SessionCoreNotSupport1ToNConnection");
            }
        }
    }
}
