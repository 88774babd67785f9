/*
 * Runs LiveCapture and CaptureProcess against the dumpcap and tshark programs under Stubs, and
 * against a relay program launched with dotnet that pairs on a code and prints each summary it
 * receives. Lines gathers status reports and relay output so a test can block until a matching
 * line arrives. Relay waits for its pairing line before any stream starts. Each stream test waits
 * for the waiting status, then ends the stream by cancelling a token or by closing the session
 * from the relay's side.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LiveCaptureTests
{
    // The stand-ins, found from the test output folder tests/bin/Debug/net48.
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    private static readonly string Wireshark = Path.Combine(Stubs, "wireshark");
    private static readonly string Tshark = Path.Combine(Wireshark, "tshark.exe");
    private const string Loopback = @"\Device\NPF_Loopback";
    /// <summary>
    /// This is the port in the same LiveRelay.txt the relay listens on, so the test at 318 can find
    /// summaries of the stream's own traffic to the relay.
    /// </summary>
    private static readonly string RelayPort = new Uri(File.ReadAllText(Path.Combine(Stubs, "../src/LiveRelay.txt")).Trim()).Port.ToString();
    /// <summary>
    /// Stream reports this text once capture runs, and tests wait for it before sending packets or
    /// cancelling.
    /// </summary>
    private const string Waiting = "Live · waiting for packets";

    // Status reports, or the relay stand-in's lines, as they come.
    private sealed class Lines : IProgress<string>
    {
        /// <summary>
        /// WaitFor takes lines out of this queue, so a line skipped by one wait is gone for later
        /// waits, while All keeps every line for checks made afterwards.
        /// </summary>
        private readonly BlockingCollection<string> waiting = new BlockingCollection<string>();
        internal readonly ConcurrentQueue<string> All = new ConcurrentQueue<string>();
        public void Report(string line) { All.Enqueue(line); waiting.Add(line); }
        internal string WaitFor(Func<string, bool> match, int milliseconds = 20000)
        {
            string line;
            while (waiting.TryTake(out line, milliseconds)) if (match(line)) return line;
            return null;
        }
    }

    // The relay stand-in, started with a pairing code of its own and ready once it prints it.
    private sealed class Relay : IDisposable
    {
        /// <summary>
        /// Two GUIDs in N format give 64 lowercase hex digits, the length a pairing code needs.
        /// </summary>
        internal readonly string Code = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        internal readonly Lines Output = new Lines();
        internal readonly Process Process;
        internal Relay()
        {
            // Standard input is redirected so a test can end the session by writing a line to it,
            // as at 385.
            Process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(Stubs, "relay/bin/Debug/net10.0/Relay.dll") + "\" " + Code) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            Process.OutputDataReceived += (sender, line) => { if (line.Data != null) Output.Report(line.Data); };
            Process.BeginOutputReadLine();
            // The relay prints this only after its listener has started, so a Stream begun next
            // can reach it.
            Assert.NotNull(Output.WaitFor(line => line == "Pairing code: " + Code));
        }
        /// <summary>
        /// The relay is killed only if it is still running, for a test that ends before its session
        /// does.
        /// </summary>
        public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.Dispose(); }
    }

    // Sends a datagram from one loopback address to the other until the relay prints a summary
    // that starts with direction and carries the sender's port, and returns its fields.
    private static string[] Exchange(UdpClient from, UdpClient to, Relay relay, string direction)
    {
        // Other loopback traffic shows up in the summaries too, so the sender's port picks out the
        // summary for this exchange.
        var port = ((IPEndPoint)from.Client.LocalEndPoint).Port.ToString();
        // Resending, up to 40 times at 500 ms each, covers datagrams sent before capture could see
        // them.
        for (var tries = 0; tries < 40; tries++)
        {
            from.Send(new byte[] { 1, 2, 3 }, 3, (IPEndPoint)to.Client.LocalEndPoint);
            // Summaries are tab-separated, with the direction as the first field.
            var line = relay.Output.WaitFor(summary => summary.StartsWith(direction + "\t") && summary.Split('\t').Contains(port), 500);
            if (line != null) return line.Split('\t');
        }
        return null;
    }

    [Fact]
    public async Task ListAdaptersNamesTheLoopbackDeviceAsNpcapDoes()
    {
        var adapters = await LiveCapture.ListAdapters(Path.Combine(Wireshark, "dumpcap.exe"));
        Assert.Contains(adapters, adapter => adapter.Id == Loopback && adapter.ToString() == "Loopback");
    }

    [Fact]
    public async Task ListAdaptersReportsAFailingDumpcapWithItsErrors()
    {
        var dumpcap = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(dumpcap, "#!/bin/sh\necho 'no capture devices' >&2\nexit 2\n");
        // The file is a shell script made executable, so ListAdapters runs a dumpcap that writes
        // to standard error and exits with 2.
        System.Diagnostics.Process.Start("chmod", "+x " + dumpcap).WaitForExit();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LiveCapture.ListAdapters(dumpcap));
        // The message is fixed advice followed by dumpcap's standard error text.
        Assert.Equal("Check that Npcap is installed and permits capture. no capture devices", error.Message);
    }

    [Fact]
    public void DumpcapWritesPcapngIntoAPacketPipeAndStopsCleanlyEachTime()
    {
        // The second capture starts after the first was stopped, and must stop the same way.
        for (var run = 0; run < 2; run++)
            using (var frames = new PacketPipe())
            using (var errors = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            using (var input = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (var capture = CaptureProcess.Start(Path.Combine(Wireshark, "dumpcap.exe"), "-q -p -i \"" + Loopback + "\" -w -", input.ClientSafePipeHandle.DangerousGetHandle(), frames.Writer.DangerousGetHandle(), errors.ClientSafePipeHandle.DangerousGetHandle()))
            {
                // Closing this process's copy of the write end lets the reader see end of file
                // once dumpcap closes its own copy.
                frames.Writer.Dispose();
                using (var reader = new BinaryReader(new FileStream(frames.Reader, FileAccess.Read)))
                {
                    // Reading blocks until dumpcap writes the header, so the stop is sent only
                    // after capture has begun.
                    Assert.Equal(0x0A0D0D0Au, reader.ReadUInt32()); // pcapng's section header block
                    Assert.True(CaptureProcess.SendStop(capture.Id));
                    Assert.True(capture.WaitForExit(5000));
                    Assert.Equal(0, capture.ExitCode);
                }
            }
    }

    [Fact]
    public async Task StreamSendsSummariesOfSentAndReceivedPacketsButNotItsOwn()
    {
        using (var relay = new Relay())
        using (var stop = new CancellationTokenSource())
        using (var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var remote = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
        {
            var status = new Lines();
            var stream = LiveCapture.Stream(Tshark, Loopback, relay.Code, status, stop.Token);
            Assert.NotNull(status.WaitFor(message => message == Waiting));
            var localPort = ((IPEndPoint)local.Client.LocalEndPoint).Port.ToString();
            var remotePort = ((IPEndPoint)remote.Client.LocalEndPoint).Port.ToString();
            foreach (var summary in new[] { Exchange(local, remote, relay, "S"), Exchange(remote, local, relay, "R") })
            {
                Assert.Equal(new[] { "45", "127.0.0.2", "UDP", remotePort, "127.0.0.1", localPort, "UDP" }, summary.Skip(1).Take(4).Concat(summary.Skip(6)));
                // Field 5 must parse under the invariant culture as a number from 1e9 to 1e10.
                Assert.InRange(double.Parse(summary[5], System.Globalization.CultureInfo.InvariantCulture), 1e9, 1e10);
            }
            Assert.NotNull(status.WaitFor(message => message.StartsWith("Live · ") && message.EndsWith(" packets sent to the dashboard")));
            // Fields 4 and 7 of a nine-field summary hold ports, and neither may be the relay's
            // port, so the stream's own traffic to the relay is never summarised.
            Assert.DoesNotContain(relay.Output.All, line => line.Split('\t').Length == 9 && (line.Split('\t')[4] == RelayPort || line.Split('\t')[7] == RelayPort));
            stop.Cancel();
            // Awaiting after the cancel surfaces any exception Stream threw while ending.
            await stream;
        }
    }

    [Fact]
    public async Task StreamRefusesACodeTheRelayIsNotWaitingFor()
    {
        using (var relay = new Relay())
        {
            // Sixty-four zeros is well formed but not the relay's code, so the relay refuses the
            // upgrade with 403 and Stream throws.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LiveCapture.Stream(Tshark, Loopback, new string('0', 64), new Lines(), CancellationToken.None));
            Assert.Equal("Could not pair. Ensure the dashboard is waiting for this code.", error.Message);
        }
    }

    [Fact]
    public async Task FinishWithoutAFileEndsQuietlyAndLeavesNoToolRunning()
    {
        using (var relay = new Relay())
        using (var stop = new CancellationTokenSource())
        {
            var status = new Lines();
            var stream = LiveCapture.Stream(Tshark, Loopback, relay.Code, status, stop.Token);
            Assert.NotNull(status.WaitFor(message => message == Waiting));
            stop.Cancel();
            await stream;
            // The search covers the whole machine, so a dumpcap or tshark running for any other
            // reason also fails this test.
            Assert.Empty(Process.GetProcessesByName("dumpcap").Concat(Process.GetProcessesByName("tshark")));
        }
    }

    [Fact]
    public async Task StopSendingKeepsSavingUntilFinishThenLeavesTheCapture()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pcapng");
        using (var relay = new Relay())
        using (var stop = new CancellationTokenSource())
        using (var sendStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        using (var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            var status = new Lines();
            // sendStop is linked to stop, so finishing also cancels sending, while cancelling
            // sendStop alone leaves capture and saving running.
            var stream = LiveCapture.Stream(Tshark, Loopback, relay.Code, status, stop.Token, "udp", sendStop.Token, path);
            Assert.NotNull(status.WaitFor(message => message == Waiting));
            sendStop.Cancel();
            Assert.NotNull(status.WaitFor(message => message == "Sending stopped · saving locally. Select Finish capture when ready."));
            // While saving, the capture goes to a file in the temp folder named after path with an
            // extra part and .partial.
            Func<string[]> partial = () => Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(path) + ".*.partial");
            // Single throws unless exactly one partial file exists; datagrams are sent to the
            // socket itself until that file holds a packet block or 40 tries pass, about 10
            // seconds.
            for (var tries = 0; tries < 40 && !CaptureProcess.HasPackets(partial().Single()); tries++)
            {
                local.Send(new byte[] { 1, 2, 3 }, 3, (IPEndPoint)local.Client.LocalEndPoint);
                await Task.Delay(250);
            }
            // Stopping sending alone never ends the stream; only stop does.
            Assert.False(stream.IsCompleted);
            stop.Cancel();
            await stream;
            Assert.True(CaptureProcess.HasPackets(path));
            // Finishing leaves the packets in path itself with no partial file left behind.
            Assert.Empty(partial());
        }
    }

    [Fact]
    public async Task StreamEndsWhenTheRelayClosesTheSession()
    {
        using (var relay = new Relay())
        {
            var status = new Lines();
            var stream = LiveCapture.Stream(Tshark, Loopback, relay.Code, status, CancellationToken.None);
            Assert.NotNull(status.WaitFor(message => message == Waiting));
            // An empty line completes the relay's read of standard input, and the relay then
            // closes the session with a normal closure.
            relay.Process.StandardInput.WriteLine();
            // WhenAny returns the stream task itself only if it finished within 10 seconds.
            Assert.Same(stream, await Task.WhenAny(stream, Task.Delay(10000)));
            await stream;
        }
    }
}
