using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace McfSdkLib.Tests
{
    /// <summary>
    /// Jobs 19 and 20 between two SDK processes through the stand-in core: device A opens its stream server
    /// and offers the stream to device B, which plays it through its connection's RtpStream.
    /// </summary>
    public class StreamingJobsTests
    {
        private const int Seconds = 10;

        // Sends a command and waits for its answer and for the events it causes (patterns of line starts), in whatever order they come.
        internal static void Call(Device device, string command, string answer, params string[] events)
        {
            device.Send(command);
            // The answer is awaited like any event, so it may come before or after them.
            var wanted = new List<string>(events) { answer };
            DateTime end = DateTime.Now.AddSeconds(Seconds);
            try
            {
                while (wanted.Count > 0)
                {
                    string line = device.Expect("", Math.Max(0, (int)Math.Ceiling((end - DateTime.Now).TotalSeconds)));
                    // Only the answer starts with the command's first word and a space. For
                    // "stream open", "stream Success" is checked, but "stream-status ..." is not.
                    if (line.StartsWith(command.Split(' ')[0] + " "))
                    {
                        Assert.Equal(answer, line);
                    }
                    // Patterns are regular expressions anchored at the line start. Find returns
                    // null when nothing matches, and removing null changes nothing, so unrelated
                    // lines are skipped. Each line removes at most one pattern.
                    wanted.Remove(wanted.Find(pattern => Regex.IsMatch(line, "^" + pattern)));
                }
            }
            catch (TimeoutException)
            {
                // Only the first pattern still awaited is reported.
                throw new TimeoutException($"'{command}': no line starting with '{wanted[0]}'");
            }
        }

        // A discovers, then B advertises with its session open (so that A's device-changed follows).
        private static void MakeNearby(Device a, Device b)
        {
            Assert.Equal("session Success", a.Call("session"));
            Assert.Equal("discover Success", a.Call("discover"));
            Assert.Equal("session Success", b.Call("session"));
            Assert.Equal("advertise Success", b.Call("advertise"));
            a.Expect("device-changed", Seconds);
        }

        private static void Connect(Device a, string aId, Device b, string bId)
        {
            Assert.Equal("connect Success", a.Call($"connect {bId}"));
            a.Expect($"peer {bId} Connected", Seconds);
            b.Expect($"peer {aId} Connected", Seconds);
        }

        // A opens its server and offers the stream to B, then tells B's app so by a message on the same socket
        // (the SDK raises nothing when a StreamInfo sets the client up).
        private static void OpenAndJoin(Device a, string aId, Device b, string bId)
        {
            // The server goes from Closed to Opened. The '-' stands where a device id appears in
            // later statuses.
            Call(a, "stream open", "stream Success", "stream-status Closed Opened - Success");
            Assert.Equal("stream Success", a.Call($"stream join {bId}"));
            Assert.Equal("send Success", a.Call($"send {bId} low offered"));
            b.Expect($"message {aId} offered", Seconds);
        }

        [Fact]
        public void Job19_ServerSeesTheJoinedClientConnectAndItsCloseStopsTheClient()
        {
            using var core = Device.StartCore();
            using var a = Device.StartPeer();
            using var b = Device.StartPeer();
            string aId = a.Id, bId = b.Id;
            MakeNearby(a, b);
            Connect(a, aId, b, bId);
            OpenAndJoin(a, aId, b, bId);

            // The output size is set before connecting; Job20 shows connect fails without it.
            Assert.Equal("rtp Success", b.Call($"rtp {aId} res 160 90"));
            Assert.Equal("rtp Success", b.Call($"rtp {aId} connect"));
            // The server reports the client by B's id once it connects.
            a.Expect($"stream-status Opened Connected {bId} Success", Seconds);

            Call(a, "stream close", "stream Success", @"stream-status \w+ Closed"); // Connected, or Opened if the stopped client left first
            b.Expect("rtp-status Connect Stop StreamClientStatusServerStopped", Seconds);

            // Finalize closes the server left open: after a new Initialize it opens again
            Call(a, "stream open", "stream Success", "stream-status Closed Opened - Success");
            Assert.Equal("finalize Success", a.Call("finalize"));
            Assert.Equal("init Success", a.Call("init"));
            Assert.Equal("stream Success", a.Call("stream open"));
            Assert.Equal("finalize Success", a.Call("finalize"));
            // The TcpClient constructor connects at once, so a refused connection throws.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", 8086)); // nothing left listening
        }

        [Fact]
        public void Job20_ClientSetUpByStreamInfoConnectsPlaysPausesStopsAndDeclines()
        {
            using var core = Device.StartCore();
            using var a = Device.StartPeer();
            using var b = Device.StartPeer();
            string aId = a.Id, bId = b.Id;
            MakeNearby(a, b);
            Connect(a, aId, b, bId);
            OpenAndJoin(a, aId, b, bId);

            // Connecting before any output size is set fails.
            Assert.Equal("rtp StreamClientVideoStreamOutputNotSet", b.Call($"rtp {aId} connect"));
            // 1280 by 1024 is refused where 160 by 90 is accepted.
            Assert.Equal("rtp StreamClientFailedToSetVideoStreamOutput", b.Call($"rtp {aId} res 1280 1024"));
            Assert.Equal("rtp Success", b.Call($"rtp {aId} res 160 90"));
            Call(b, $"rtp {aId} connect", "rtp Success", "rtp-status Wait Connect Success Both H264");

            Call(b, $"rtp {aId} play", "rtp Success", "rtp-status Connect Play Success");
            a.Expect($"stream-status Connected Playing {bId}", Seconds);
            // 160 × 90 × 4 = 57600, the size set by res times four.
            b.Expect($"rtp-video {160 * 90 * 4}", Seconds);

            Call(b, $"rtp {aId} pause", "rtp Success", "rtp-status Play Pause Success");
            a.Expect($"stream-status Playing Paused {bId}", Seconds);

            Call(b, $"rtp {aId} stop", "rtp Success", "rtp-status Pause Stop Success");

            // A join after the client stopped is offered to B again.
            Assert.Equal("stream Success", a.Call($"stream join {bId}"));
            Assert.Equal("rtp Success", b.Call($"rtp {aId} decline 7"));
            // The decline reaches A with code 7 unchanged.
            a.Expect($"stream-rejected {bId} Both 7", Seconds);
            // The 1-second wait must time out: no second rejection follows.
            Assert.Throws<TimeoutException>(() => a.Expect("stream-rejected", 1)); // once, though joined twice

            // an offer that comes after the app disposed its stream reaches the stream no more (it failed on it)
            int logged = Device.ReadLog().Length;
            Assert.Equal("rtp disposed", b.Call($"rtp {aId} dispose"));
            Assert.Equal("stream Success", a.Call($"stream join {bId}"));
            Assert.Equal("send Success", a.Call($"send {bId} low offered"));
            b.Expect($"message {aId} offered", Seconds);
            // Assumes the log only grows, so its old length stays a valid start index.
            Assert.DoesNotContain("NullReferenceException", Device.ReadLog().Substring(logged));
        }

        [Fact]
        public void ErrorPaths_JoinOfAnUnconnectedDeviceAndOpenWhenNotInitialized()
        {
            using var core = Device.StartCore();
            using var a = Device.StartPeer();
            using var b = Device.StartPeer();
            string bId = b.Id;
            MakeNearby(a, b);

            // Opening the server needs no connection, only an initialized SDK.
            Assert.Equal("stream Success", a.Call("stream open"));
            // B is nearby but not connected, so the join is refused.
            Assert.Equal("stream StreamServerIllegalArgumentError", a.Call($"stream join {bId}"));

            Assert.Equal("finalize Success", b.Call("finalize"));
            // After Finalize, opening the server fails until a new Initialize.
            Assert.Equal("stream StreamServerInitializationError", b.Call("stream open"));
        }
    }
}
