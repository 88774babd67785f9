/*
 * Stand-in for the live relay and the dashboard behind it, for machines without them. Like the
 * dashboard it issues a pairing code (or takes one as its argument), waits at the relay address in
 * src/LiveRelay.txt for the app to pair with that code, and prints each batch of packet summaries
 * as the dashboard would show it. A line on standard input, or its end, closes the session from the
 * dashboard's side; the relay ends with the session.
 */
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

var code = (args.Length > 0 ? args[0] : Convert.ToHexString(RandomNumberGenerator.GetBytes(32))).ToLowerInvariant();
string address;
using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("LiveRelay")!)) address = reader.ReadToEnd().Trim();
// The app asks for /live/ and the SHA-256 of the code, with live-v1 and send.<code> among its
// subprotocols; anything else is refused before the upgrade.
var path = "/live/" + Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(code))).ToLowerInvariant();
var listener = new HttpListener();
listener.Prefixes.Add("http" + address.Substring(2)); // ws://host:port/ is served as http://host:port/
listener.Start();
Console.WriteLine("Pairing code: " + code);
var closed = Task.Run(Console.In.ReadLine);
WebSocket socket = null;
while (socket == null)
{
    var context = await listener.GetContextAsync();
    var protocols = (context.Request.Headers["Sec-WebSocket-Protocol"] ?? "").Split(',').Select(protocol => protocol.Trim()).ToList();
    if (context.Request.IsWebSocketRequest && context.Request.Url!.AbsolutePath == path && protocols.Contains("live-v1") && protocols.Contains("send." + code))
        socket = (await context.AcceptWebSocketAsync("live-v1")).WebSocket;
    else
    {
        context.Response.StatusCode = 403;
        context.Response.Close();
    }
}
await socket.SendAsync(Encoding.ASCII.GetBytes("ready"), WebSocketMessageType.Text, true, default);
Console.WriteLine("Paired");
var buffer = new byte[65536];
var batch = new StringBuilder();
try
{
    for (var receive = socket.ReceiveAsync(buffer, default); await Task.WhenAny(receive, closed) == receive; receive = socket.ReceiveAsync(buffer, default))
    {
        var result = await receive;
        if (result.MessageType == WebSocketMessageType.Close) break;
        batch.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        if (!result.EndOfMessage) continue;
        // A batch is the count dropped since the last one, then one summary a line.
        var lines = batch.ToString().Split('\n');
        Console.WriteLine("Dropped: " + lines[0]);
        foreach (var line in lines.Skip(1)) Console.WriteLine(line);
        batch.Clear();
    }
    if (closed.IsCompleted) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "The dashboard ended the session.", default);
}
catch (WebSocketException) { }
Console.WriteLine("Session ended");
