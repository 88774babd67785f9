/*
 * Captures traffic on one adapter with dumpcap, decodes it with TShark into tab-separated fields,
 * and streams short per-packet summaries to a WebSocket relay. Stream pairs with the relay and
 * waits for a "ready" reply, then starts dumpcap writing pcap into a pipe. Forward runs TShark on
 * that pipe: a pump thread turns each decoded line into a summary via Packet and queues it, and a
 * loop sends batches until TShark exits, the relay speaks, or cancellation. With a capture path,
 * SaveAndForward puts CopyCapture between dumpcap and TShark so each byte is saved and also passed
 * on to TShark.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

internal static class LiveCapture
{
    /// <summary>
    /// Looks only in the Wireshark folder under Program Files, then Program Files (x86), and
    /// returns the first existing path, or null if neither has it. The rooted check rejects a
    /// relative result, such as when a special folder path is unavailable.
    /// </summary>
    internal static string FindTool(string executable)
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var tool = Path.Combine(Environment.GetFolderPath(folder), "Wireshark", executable);
            if (Path.IsPathRooted(tool) && File.Exists(tool)) return tool;
        }
        return null;
    }
    /// <summary>
    /// Both output streams are read asynchronously before waiting, so a full pipe cannot keep
    /// dumpcap from exiting. dumpcap has 6 seconds to exit or it is killed.
    /// </summary>
    internal static async Task<List<Adapter>> ListAdapters(string dumpcap)
    {
        var adapters = new List<Adapter>();
        var info = new ProcessStartInfo(dumpcap, "-D") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var probe = Process.Start(info))
        {
            var output = probe.StandardOutput.ReadToEndAsync();
            var errorOutput = probe.StandardError.ReadToEndAsync();
            if (!await Task.Run(() => probe.WaitForExit(6000))) { if (!probe.HasExited) probe.Kill(); throw new InvalidOperationException("Finding connections took too long."); }
            if (probe.ExitCode != 0) throw new InvalidOperationException("Check that Npcap is installed and permits capture. " + (await errorOutput).Trim());
            foreach (var line in (await output).Split('\n'))
            {
                // For example "1. \Device\NPF_{AB12} (Ethernet)" yields the device name and
                // "Ethernet" as the second argument; without a parenthesised part the device name
                // is passed twice. Lines naming no NPF device are skipped.
                var match = Regex.Match(line.Trim(), @"^\d+\.\s+(\\Device\\NPF_\S+)(?:\s+\((.*)\))?$", RegexOptions.IgnoreCase);
                if (match.Success) adapters.Add(new Adapter(match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value));
            }
        }
        return adapters;
    }
    /// <summary>
    /// The base address comes from an embedded resource and must use wss, except plain ws to a
    /// loopback host. The path starting with "/" replaces any path in the base, giving "/live/"
    /// plus the 64 lowercase hex digits of the key's SHA-256.
    /// </summary>
    private static Uri RelayUri(string key)
    {
        string value;
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("LiveRelay"))) value = reader.ReadToEnd().Trim();
        var baseUri = new Uri(value);
        if (baseUri.Scheme != "wss" && !(baseUri.IsLoopback && baseUri.Scheme == "ws")) throw new InvalidOperationException("The live relay address must use a secure connection.");
        using (var sha = SHA256.Create())
        {
            var bytes = sha.ComputeHash(Encoding.ASCII.GetBytes(key));
            var hash = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            return new Uri(baseUri, "/live/" + hash);
        }
    }

    /// <summary>
    /// A cancellable sendStop ends only the sending, and stop ends everything. A non-null
    /// capturePath also saves the capture to that file. testFilter becomes dumpcap's capture
    /// filter.
    /// </summary>
    internal static async Task Stream(string tshark, string adapter, string key, IProgress<string> status, CancellationToken stop, string testFilter = null, CancellationToken sendStop = default(CancellationToken), string capturePath = null)
    {
        var target = RelayUri(key);
        // Adapters whose name ends in "_Loopback" use the fixed loopback addresses rather than a
        // lookup by adapter id.
        bool loopback = adapter.EndsWith("_Loopback", StringComparison.OrdinalIgnoreCase);
        var local = LocalAddresses(adapter, loopback);
        // The relay host is resolved once; these addresses, with the relay port, are what Packet
        // uses to drop the stream's own traffic.
        var relayAddresses = await Dns.GetHostAddressesAsync(target.DnsSafeHost).ConfigureAwait(false);
        if (relayAddresses.Length == 0) throw new InvalidOperationException("Could not find the live relay.");
        var relayPeers = new HashSet<IPAddress>(relayAddresses);
        using (var socket = new ClientWebSocket())
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                socket.Options.AddSubProtocol("live-v1");
                socket.Options.AddSubProtocol("send." + key);
                timeout.CancelAfter(12000);
                // One 12-second timeout covers both connecting and the first reply. Cancellation
                // through stop is rethrown as is, while a timeout becomes a pairing message.
                try
                {
                    await socket.ConnectAsync(target, timeout.Token).ConfigureAwait(false);
                    var message = new ArraySegment<byte>(new byte[16]);
                    var result = await socket.ReceiveAsync(message, timeout.Token).ConfigureAwait(false);
                    // The reply must be one complete text frame reading exactly "ready"; anything
                    // over 16 bytes arrives with EndOfMessage false and fails.
                    if (!result.EndOfMessage || result.MessageType != WebSocketMessageType.Text || Encoding.ASCII.GetString(message.Array, 0, result.Count) != "ready") throw new InvalidOperationException("Open a new live session in the dashboard and copy its pairing code.");
                }
                catch (WebSocketException) { throw new InvalidOperationException("Could not pair. Ensure the dashboard is waiting for this code."); }
                catch (OperationCanceledException) { if (stop.IsCancellationRequested) throw; throw new InvalidOperationException("The live relay did not respond. Try pairing again."); }
            }
            // TShark reads pcap from standard input (-r -), flushes each line (-l) and prints the
            // first occurrence of each field. The order fixes Packet's indexes: 0 time, 1 length,
            // 2/3 IPv4/IPv6 source, 4/5 destination, 6/7 TCP/UDP source port, 8/9 destination
            // port, 10 protocol.
            const string fields = "-n -l -r - -T fields -E occurrence=f -e frame.time_epoch -e frame.len -e ip.src -e ipv6.src -e ip.dst -e ipv6.dst -e tcp.srcport -e udp.srcport -e tcp.dstport -e udp.dstport -e _ws.col.Protocol";
            // Double quotes are stripped from the adapter name and filter so they cannot end the
            // quoted argument early. -p leaves promiscuous mode off and -w - sends pcap to
            // dumpcap's standard output.
            var pcapOptions = "-q -p -i \"" + adapter.Replace("\"", "") + "\" -w -" + (testFilter == null ? "" : " -f \"" + testFilter.Replace("\"", "") + "\"");
            using (var frames = new PacketPipe())
            using (var errors = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            using (var output = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (var capture = CaptureProcess.Start(Path.Combine(Path.GetDirectoryName(tshark), "dumpcap.exe"), pcapOptions, output.ClientSafePipeHandle.DangerousGetHandle(), frames.Writer.DangerousGetHandle(), errors.ClientSafePipeHandle.DangerousGetHandle()))
            {
                // Whatever happens below, the finally stops dumpcap.
                try
                {
                    // This process drops its copies of the child's pipe ends so each pipe reaches
                    // end of stream once the child closes it; otherwise TShark and the diagnostics
                    // reader would never see the data end.
                    frames.Writer.Dispose();
                    output.DisposeLocalCopyOfClientHandle();
                    output.Dispose();
                    errors.DisposeLocalCopyOfClientHandle();
                    using (var diagnostics = new StreamReader(errors))
                    {
                        var diagnosticsTask = diagnostics.ReadToEndAsync();
                        // A cancellable sendStop takes over from stop for sending.
                        var cancellation = sendStop.CanBeCanceled ? sendStop : stop;
                        if (capturePath == null)
                        {
                            // Without a file, cancellation through the chosen token ends the
                            // stream quietly; any other cancellation propagates.
                            try { await Forward(tshark, fields, frames.Reader, socket, local, relayPeers, target.Port.ToString(CultureInfo.InvariantCulture), capture, diagnosticsTask, status, cancellation).ConfigureAwait(false); }
                            catch (OperationCanceledException)
                            {
                                if (!cancellation.IsCancellationRequested) throw;
                            }
                        }
                        else
                        {
                            await SaveAndForward(tshark, fields, frames.Reader, socket, local, relayPeers, target.Port.ToString(CultureInfo.InvariantCulture), capture, diagnosticsTask, status, stop, cancellation, capturePath).ConfigureAwait(false);
                        }
                    }
                }
                finally { StopProcess(capture); }
            }
        }
    }
    private static async Task SaveAndForward(string tshark, string options, SafeFileHandle source, ClientWebSocket socket, HashSet<IPAddress> addresses, HashSet<IPAddress> relayPeers, string relayPort, Process capture, Task<string> captureDiagnostics, IProgress<string> status, CancellationToken stop, CancellationToken stopSending, string path)
    {
        // A random suffix gives a fresh partial file, and CreateNew in CopyCapture refuses to
        // overwrite an existing one.
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var decoder = new PacketPipe())
            {
                // Done before Forward launches TShark, while these handles are still open in this
                // process.
                PacketPipe.DoNotInherit(decoder.Writer);
                PacketPipe.DoNotInherit(source);
                var forward = Forward(tshark, options, decoder.Reader, socket, addresses, relayPeers, relayPort, capture, captureDiagnostics, status, stopSending);
                var save = Task.Run(delegate { CopyCapture(source, decoder.Writer, partial); });
                // Stopping dumpcap in the finally closes its output, which ends CopyCapture's read
                // loop so save can complete; the finally waits for that even when sending failed,
                // so the partial file is closed before it is deleted.
                try
                {
                    // If sending ends first (sendStop or a socket error), saving goes on until
                    // stop or until dumpcap's output ends; if saving ends first, both processes
                    // are stopped.
                    var first = await Task.WhenAny(forward, save).ConfigureAwait(false);
                    if (ReferenceEquals(first, forward))
                    {
                        try { await forward.ConfigureAwait(false); }
                        catch (OperationCanceledException) { if (!stopSending.IsCancellationRequested) throw; }
                        catch (WebSocketException) { }
                        if (!stop.IsCancellationRequested)
                        {
                            status.Report("Sending stopped · saving locally. Select Finish capture when ready.");
                            // The infinite delay finishes only when stop is cancelled; WhenAny
                            // does not throw for that cancelled delay.
                            await Task.WhenAny(save, Task.Delay(-1, stop)).ConfigureAwait(false);
                        }
                    }
                }
                finally { StopProcess(capture); socket.Abort(); await Task.WhenAny(save).ConfigureAwait(false); }
                await save.ConfigureAwait(false);
                // dumpcap must exit within 1.5 seconds with code 0; otherwise the outer finally
                // deletes the partial file and the error carries dumpcap's stderr.
                if (!capture.WaitForExit(1500) || capture.ExitCode != 0)
                {
                    throw new InvalidOperationException("The capture did not finish cleanly. " + (await captureDiagnostics.ConfigureAwait(false)).Trim());
                }
                // After the replace or move the partial file no longer exists, so the finally
                // deletes nothing.
                if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
                // The file is already in place, so these sending outcomes do not fail the save.
                try { await forward.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (WebSocketException) { }
                catch (InvalidOperationException) { }
            }
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
    /// <summary>
    /// Each block is written to the file first and then to the decoder pipe. An IOException on that
    /// pipe stops forwarding only, and saving goes on until dumpcap's output ends and Read returns
    /// 0. Flushing after each block lets TShark see packets promptly.
    /// </summary>
    private static void CopyCapture(SafeFileHandle source, SafeFileHandle decoder, string path)
    {
        using (var input = new FileStream(source, FileAccess.Read))
        using (var packets = new FileStream(decoder, FileAccess.Write))
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            var buffer = new byte[65536];
            var forwarding = true;
            for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0; )
            {
                file.Write(buffer, 0, read);
                if (forwarding)
                    try { packets.Write(buffer, 0, read); packets.Flush(); }
                    catch (IOException) { forwarding = false; }
            }
        }
    }
    private static async Task Forward(string tshark, string options, SafeFileHandle input, ClientWebSocket socket, HashSet<IPAddress> addresses, HashSet<IPAddress> relayPeers, string relayPort, Process capture, Task<string> captureDiagnostics, IProgress<string> status, CancellationToken stop)
    {
        using (var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
        using (var errors = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
        using (var process = CaptureProcess.Start(tshark, options, input.DangerousGetHandle(), output.ClientSafePipeHandle.DangerousGetHandle(), errors.ClientSafePipeHandle.DangerousGetHandle()))
        {
            // Same handle hand-off as in Stream: once these copies are closed, TShark's exit ends
            // the readers.
            output.DisposeLocalCopyOfClientHandle();
            errors.DisposeLocalCopyOfClientHandle();
            input.Dispose();
            var queue = new ConcurrentQueue<string>();
            var queued = 0;
            var skipped = 0;
            var totalPackets = 0;
            // The queue is capped at 480 waiting summaries: an increment past 480 is undone and
            // counted as skipped, so the 481st line while 480 wait is dropped and reported.
            var pump = Task.Run(delegate
            {
                using (var reader = new StreamReader(output))
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        var safe = Packet(line, addresses, relayPeers, relayPort);
                        if (safe == null) continue;
                        if (Interlocked.Increment(ref queued) <= 480) queue.Enqueue(safe);
                        else { Interlocked.Decrement(ref queued); Interlocked.Increment(ref skipped); }
                    }
            });
            // Keeps at most the last four non-empty stderr lines, joined with spaces, for error
            // messages.
            var diagnostics = Task.Run(delegate
            {
                using (var reader = new StreamReader(errors))
                {
                    var recent = new List<string>();
                    for (string line; (line = reader.ReadLine()) != null; ) { if (recent.Count == 4) recent.RemoveAt(0); if (line.Length > 0) recent.Add(line); }
                    return string.Join(" ", recent);
                }
            });
            // One receive stays pending for the whole run; any message or close from the relay
            // completes it and ends the loop.
            var receive = socket.ReceiveAsync(new ArraySegment<byte>(new byte[256]), stop);
            try
            {
                status.Report("Live · waiting for packets");
                while (!process.HasExited && !receive.IsCompleted)
                {
                    // Every 350 ms up to 240 summaries are sent in one text message. The first
                    // line is the count dropped since the previous send, then one summary per
                    // line, e.g. "3\nS\t...\nR\t..." for three dropped and two sent.
                    await Task.Delay(350, stop).ConfigureAwait(false);
                    var batch = new StringBuilder();
                    var count = 0;
                    string packet;
                    while (count < 240 && queue.TryDequeue(out packet)) { batch.Append('\n').Append(packet); Interlocked.Decrement(ref queued); count++; }
                    var dropped = Interlocked.Exchange(ref skipped, 0);
                    // Nothing queued and nothing dropped means no message this round.
                    if (count == 0 && dropped == 0) continue;
                    batch.Insert(0, dropped.ToString(CultureInfo.InvariantCulture));
                    using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(stop))
                    {
                        // Each send must finish within 5 seconds or it is cancelled.
                        tokenSource.CancelAfter(5000);
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(batch.ToString())), WebSocketMessageType.Text, true, tokenSource.Token).ConfigureAwait(false);
                    }
                    totalPackets += count;
                    status.Report("Live · " + totalPackets.ToString("N0") + " packets sent to the dashboard");
                }
                stop.ThrowIfCancellationRequested();
                // If dumpcap has already failed its stderr is reported, otherwise TShark's, with a
                // default text when both are empty.
                if (process.HasExited)
                {
                    string detail = (capture.HasExited && capture.ExitCode != 0) ? (await captureDiagnostics.ConfigureAwait(false)).Trim() : (await diagnostics.ConfigureAwait(false)).Trim();
                    throw new InvalidOperationException(detail.Length > 0 ? detail : "TShark stopped capturing.");
                }
                // Reached when the relay sent or closed; awaiting rethrows the receive's error, if
                // any.
                await receive.ConfigureAwait(false);
            }
            finally
            {
                // Aborting the socket ends the pending receive; readers get at most one second to
                // drain.
                socket.Abort();
                StopProcess(process);
                try { Task.WaitAll(new[] { pump, diagnostics }, 1000); } catch (AggregateException) { }
            }
        }
    }
    /// <summary>
    /// Asks the process to stop through CaptureProcess.SendStop, waits 1.5 seconds, then kills it
    /// if it is still running.
    /// </summary>
    private static void StopProcess(Process process)
    {
        if (process.HasExited) return;
        CaptureProcess.SendStop(process.Id);
        if (!process.WaitForExit(1500) && !process.HasExited) process.Kill();
    }
    private static HashSet<IPAddress> LocalAddresses(string adapter, bool loopback)
    {
        if (loopback) return new HashSet<IPAddress>() { IPAddress.Loopback, IPAddress.IPv6Loopback };
        // The text after "NPF_", without braces, is matched against NetworkInterface.Id
        // case-insensitively; "\Device\NPF_{AB12}" gives "AB12".
        string id = adapter.Substring(adapter.IndexOf("NPF_", StringComparison.OrdinalIgnoreCase) + 4).Trim('{', '}');
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(delegate(NetworkInterface item) { return item.Id.Trim('{', '}').Equals(id, StringComparison.OrdinalIgnoreCase); });
        if (nic == null) throw new InvalidOperationException("Windows could not identify addresses for this connection.");
        // Rebuilding each address from its bytes leaves the IPv6 scope id at zero, as in addresses
        // parsed from TShark text, so set lookups match.
        return new HashSet<IPAddress>(nic.GetIPProperties().UnicastAddresses.Select(delegate(UnicastIPAddressInformation address) { return new IPAddress(address.Address.GetAddressBytes()); }));
    }
    private static string Packet(string line, HashSet<IPAddress> addresses, HashSet<IPAddress> relayPeers, string relayPort)
    {
        var fields = line.Split('\t');
        IPAddress from, to;
        // IPv4 fields are preferred, with IPv6 as fallback. Lines without 11 fields, with
        // unparseable addresses, or going to or from a relay address on the relay's TCP port are
        // dropped.
        if (fields.Length != 11 || !IPAddress.TryParse(fields[2].Length == 0 ? fields[3] : fields[2], out from) || !IPAddress.TryParse(fields[4].Length == 0 ? fields[5] : fields[4], out to) || (relayPeers.Contains(from) && fields[6] == relayPort) || (relayPeers.Contains(to) && fields[8] == relayPort)) return null;
        bool source = addresses.Contains(from), destination = addresses.Contains(to);
        if (!source && !destination) return null;
        // Characters other than letters, digits, "_", "." and "-" become "-"; an empty result
        // becomes "IP" and long names are cut to 32 characters.
        var protocol = Regex.Replace(fields[10], @"[^A-Za-z0-9_.-]", "-");
        if (protocol.Length == 0) protocol = "IP"; if (protocol.Length > 32) protocol = protocol.Substring(0, 32);
        string remotePort = source ? (fields[8].Length == 0 ? fields[9] : fields[8]) : (fields[6].Length == 0 ? fields[7] : fields[6]);
        string localPort = source ? (fields[6].Length == 0 ? fields[7] : fields[6]) : (fields[8].Length == 0 ? fields[9] : fields[8]);
        // The transport label is TCP when a TCP source port exists, else UDP when a UDP one does,
        // else empty.
        string transport = fields[6].Length > 0 ? "TCP" : fields[7].Length > 0 ? "UDP" : string.Empty;
        var direction = source ? (destination ? "I" : "S") : "R"; // internal, sent, received
        // Fields: direction, length, remote address, protocol, remote port, epoch time, local
        // address, local port, transport. For "I" packets, where both sides are local, the source
        // is treated as local.
        return string.Join("\t", new[] { direction, fields[1], (source ? to : from).ToString(), protocol, remotePort, fields[0], (source ? from : to).ToString(), localPort, transport });
    }
}
