using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace McfSdkLib.Tests
{
    /// <summary>
    /// Processes the tests run: the stand-in MCF Core and TestPeer devices, each one line in, lines out.
    /// </summary>
    internal sealed class Device : IDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries to the folder holding McfSdkLib.slnx.
        /// The core and peer paths are relative to it.
        /// </summary>
        internal static readonly string Root = FindRoot();
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "McfSdkLib.slnx")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        private Device(string exe, string arguments, string prefix, string runtime = "mono")
        {
            // With a runtime (mono by default) the exe becomes its first argument. With null the
            // exe runs itself, as the core does.
            var info = new ProcessStartInfo(runtime ?? Path.Combine(Root, exe), runtime == null ? arguments : $"{Path.Combine(Root, exe)} {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (prefix != null)
            {
                info.FileName = prefix.Split(' ')[0];
                // Prefix "ip netns exec ns" with the default runtime gives: ip netns exec ns mono
                // <exe path> <arguments>.
                info.Arguments = $"{prefix.Substring(info.FileName.Length)} {runtime ?? Path.Combine(Root, exe)} {info.Arguments}";
            }
            process = Process.Start(info);
            // Null data marks the end of the stream.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            // The prefix keeps stderr lines from matching a command's answer prefix.
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lines.Add("stderr " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>The stand-in core (started as README says, a process named McfCore); it prints one line when it listens.</summary>
        internal static Device StartCore(string arguments = "", string prefix = null)
        {
            var core = new Device("stubs/McfCore/bin/Debug/net48/mcfcore", arguments, prefix, runtime: null);
            // The empty prefix matches any line, so this returns on the core's first line or fails
            // after 20 s.
            core.Expect("", 20);
            return core;
        }

        /// <summary>A second SDK device, initialized.</summary>
        internal static Device StartPeer(string prefix = null)
        {
            var peer = new Device("tests/McfSdkLib.TestPeer/bin/Debug/net48/McfSdkLib.TestPeer.exe", "", prefix);
            Assert.Equal("init Success", peer.Call("init"));
            return peer;
        }

        /// <summary>
        /// The answer is "myid &lt;id&gt;"; the id is the second word.
        /// </summary>
        internal string Id => Call("myid").Split(' ')[1];

        /// <summary>The core package's folder where the SDK processes of this machine keep their log configuration and file.</summary>
        internal static readonly string LocalState = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages",
            "QUAVILORELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy", "LocalState");

        /// <summary>The log file that every SDK process of this machine writes to.</summary>
        internal static string ReadLog()
        {
            // The share flags let the file be read while SDK processes hold it open for writing.
            using (var stream = new FileStream(Path.Combine(LocalState, "MCFSDK_file.etl"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        internal void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>Sends a command and returns the line that answers it (the line starting with its first word).</summary>
        internal string Call(string command)
        {
            Send(command);
            return Expect(command.Split(' ')[0] + " ");
        }

        /// <summary>Waits for the next line that starts with the prefix; lines before it are skipped.</summary>
        internal string Expect(string prefix, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The remaining time is recomputed on each pass and held at 0 or more, since -1 would
            // make TryTake wait forever.
            while (lines.TryTake(out string line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (line.StartsWith(prefix))
                {
                    return line;
                }
            }
            throw new TimeoutException($"no line starting with '{prefix}'");
        }

        public void Dispose()
        {
            try
            {
                // A peer that already exited is not killed. The exception is caught when the
                // process is gone by the time it is queried.
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
