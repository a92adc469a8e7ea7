/*
 * Serves the phone connections' frames, audio and a status summary over HTTP on a random loopback
 * port, along with the feed.html page, which is read once from the app folder. Accept hands each
 * connection to Serve, which reads one request, answers it and closes; a semaphore caps concurrent
 * requests at 16. Every route sits under a random path token, and a request must also carry a Host
 * header naming this exact address and port, or it gets 403. Dispose cancels the shared token,
 * which ends the accept loop and any pending waits.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SoloCamera.Windows;

public sealed class LocalFeedServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    private readonly SemaphoreSlim requests = new(16);
    /// <summary>
    /// 24 random bytes give a 48-character lowercase hex token that every URL must contain; each
    /// instance gets its own.
    /// </summary>
    private readonly string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    private readonly byte[] page = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "feed.html"));
    private readonly PhoneConnection[] cameras;

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/{token}/feed";
    /// <summary>
    /// Only echoed in the status JSON; routing here doesn't depend on it.
    /// </summary>
    public int Mode { get; set; } = -1;

    public LocalFeedServer(PhoneConnection[] cameras)
    {
        this.cameras = cameras;
        listener.Start();
        // Port 0 lets the OS pick a free port, which is known only after Start; it is read back
        // here for Url and the Host check.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                // A zero timeout makes the wait fail at once when 16 requests are in flight, and
                // the extra connection is closed with no response instead of being queued.
                if (!await requests.WaitAsync(0)) { client.Dispose(); continue; }
                // Serve is not awaited, so the loop can accept the next client; Serve's finally
                // releases the slot taken here.
                _ = Serve(client);
            }
        }
        catch when (stop.IsCancellationRequested) { }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // Reading, any frame wait and writing all share this 5-second budget, which Dispose
            // also cancels through the linked token.
            deadline.CancelAfter(5000);
            var stream = client.GetStream();
            using var header = new MemoryStream();
            var buffer = new byte[1024];
            // Bytes are read in 1 KiB pieces until the blank line ending the headers appears or
            // 8192 bytes have been read. Past that limit, the request line is still parsed from
            // what arrived, and a peer that closes early gets no reply.
            while (header.Length < 8192)
            {
                var count = await stream.ReadAsync(buffer, deadline.Token);
                if (count == 0) return;
                header.Write(buffer, 0, count);
                if (Encoding.ASCII.GetString(header.GetBuffer(), 0, (int)header.Length).Contains("\r\n\r\n")) break;
            }
            var lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            var code = 403;
            var type = "text/plain";
            var extra = "";
            var body = Array.Empty<byte>();
            var prefix = "/" + token + "/";
            // A 200 needs all three: a three-part GET request line, a Host header exactly matching
            // this port, and a path starting with the token; anything else keeps code 403.
            if (first.Length == 3 && first[0] == "GET" &&
                lines.Any(l => l.Equals($"Host: 127.0.0.1:{Port}", StringComparison.OrdinalIgnoreCase)) &&
                first[1].StartsWith(prefix, StringComparison.Ordinal))
            {
                // For "/<token>/frame/1?after=7", dropping the query and the prefix leaves the
                // route "frame/1", and route[6..] then yields the slot "1".
                var route = first[1].Split('?')[0][prefix.Length..];
                code = 200;
                if (route == "feed") { body = page; type = "text/html; charset=utf-8"; }
                else if (route == "status") { body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { mode = Mode, cameras = cameras.Select(c => new { status = c.Status, frames = c.Frames, live = c.Latest is { } f && (DateTime.UtcNow - f.At).TotalSeconds < 2 }) }); type = "application/json"; }
                else if (route.StartsWith("audio/") && int.TryParse(route[6..], out var audioSlot) && audioSlot >= 0 && audioSlot < cameras.Length)
                {
                    var after = -1L;
                    var query = first[1].Contains('?') ? first[1].Split('?', 2)[1] : "";
                    // Only the last after= item counts; with no query, after stays -1.
                    foreach (var item in query.Split('&')) if (item.StartsWith("after=")) long.TryParse(item[6..], out after);
                    var chunks = cameras[audioSlot].AudioAfter(after);
                    // A 204 with an empty body means there is no chunk newer than after.
                    if (chunks.Length == 0) code = 204;
                    else
                    {
                        using var data = new MemoryStream();
                        foreach (var chunk in chunks)
                        {
                            // Each chunk becomes a 24-byte big-endian header (Sequence 8 bytes,
                            // SourceUs 8, Rate 4, PCM length 4) followed by its PCM, so a chunk
                            // with 960 PCM bytes adds 984 bytes.
                            var item = new byte[24];
                            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(item, chunk.Sequence);
                            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(item.AsSpan(8), chunk.SourceUs);
                            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(item.AsSpan(16), chunk.Rate);
                            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(item.AsSpan(20), chunk.Pcm.Length);
                            data.Write(item);
                            data.Write(chunk.Pcm);
                        }
                        body = data.ToArray(); type = "application/octet-stream";
                    }
                }
                else if (route.StartsWith("frame/") && int.TryParse(route[6..], out var slot) && slot >= 0 && slot < cameras.Length)
                {
                    var after = -1L;
                    var query = first[1].Contains('?') ? first[1].Split('?', 2)[1] : "";
                    foreach (var item in query.Split('&')) if (item.StartsWith("after=")) long.TryParse(item[6..], out after);
                    // With after, the request waits up to 4 of its 5 seconds for a frame newer than
                    // that sequence, which leaves time to answer 204 when none comes. Without it,
                    // the latest frame is returned at once.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    wait.CancelAfter(4000);
                    CameraFrame? f = null;
                    try { f = after >= 0 ? await cameras[slot].WaitForNewFrame(after, wait.Token) : cameras[slot].Latest; }
                    catch (OperationCanceledException) when (!deadline.IsCancellationRequested) { }
                    // Frames older than 2 seconds count as no frame, so a stalled phone gets a 204
                    // instead of an old image.
                    if (f == null || (DateTime.UtcNow - f.At).TotalSeconds > 2) code = 204;
                    else { body = f.Jpeg; type = "image/jpeg"; extra = $"X-Rotation: {f.Rotation}\r\nX-Sequence: {f.Sequence}\r\nX-Time-Us: {f.SourceUs}\r\n"; }
                }
                else code = 404;
            }
            // Every response closes the connection and forbids caching. The reason phrase is
            // always "Result", and extra adds frame headers only to JPEG replies.
            var headers = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {code} Result\r\nContent-Length: {body.Length}\r\nContent-Type: {type}\r\n" +
                "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
                "Referrer-Policy: no-referrer\r\nConnection: close\r\n" + extra + "\r\n");
            await stream.WriteAsync(headers, deadline.Token);
            await stream.WriteAsync(body, deadline.Token);
        }
        catch { }
        finally { requests.Release(); }
    }

    public void Dispose()
    {
        // Cancelling before Stop lets the accept loop treat the resulting exception as a normal
        // shutdown, and in-flight Serve calls see their linked deadlines cancel.
        stop.Cancel();
        listener.Stop();
    }
}
