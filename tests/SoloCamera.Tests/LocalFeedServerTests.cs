/*
 * Tests that LocalFeedServer serves its page, frames, status and audio over loopback HTTP while
 * turning away requests that carry the wrong token, Host header or method. The first test wires
 * four PhoneConnection objects into the server, puts only the first one live against
 * Phone.StandIn, and checks each route before and after frames arrive. The second test loads the
 * feed page in headless Chromium and inspects the DOM it renders. Raw writes hand-built request
 * text over a socket so the Host header and method are exactly what the test sets.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoloCamera.Windows;

namespace SoloCamera.Tests;

public class LocalFeedServerTests
{
    /// <summary>
    /// Returns only the first response line, such as "HTTP/1.1 403 Forbidden", which is enough for
    /// the status checks. No body is read.
    /// </summary>
    private static async Task<string> Raw(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request));
        return (await new StreamReader(client.GetStream()).ReadLineAsync())!;
    }

    [Fact]
    public async Task The_server_guards_its_token_host_and_method_and_serves_each_route()
    {
        // Rotation 270 is set here so that the X-Rotation header can later be matched against it.
        using var phone = Phone.StandIn(rotation: 270);
        var cameras = new[] { new PhoneConnection(), new PhoneConnection(), new PhoneConnection(), new PhoneConnection() };
        // Mode is set to 2 so that the status JSON can be checked against that value.
        using var server = new LocalFeedServer(cameras) { Mode = 2 };
        using var http = new HttpClient();
        // Dropping the last four characters removes "feed" from the URL. The result is the token
        // root ending in "/", so "…/{token}/feed" becomes "…/{token}/" and the other routes are
        // appended to it.
        var root = server.Url[..^4];
        Assert.Matches("^http://127\\.0\\.0\\.1:\\d+/[0-9a-f]{48}/feed$", server.Url);

        var page = await http.GetAsync(server.Url);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "feed.html")), await page.Content.ReadAsByteArrayAsync());
        // A well-formed token of 48 zeros is refused, so the server compares the token itself and
        // not just its shape.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"http://127.0.0.1:{server.Port}/{new string('0', 48)}/feed")).StatusCode);
        var path = new Uri(server.Url).AbsolutePath;
        Assert.Contains(" 403 ", await Raw(server.Port, $"GET {path} HTTP/1.1\r\nHost: localhost:{server.Port}\r\n\r\n"));
        // POST to the correct path with the correct Host is refused, so only the method differs
        // from an accepted request.
        Assert.Contains(" 403 ", await Raw(server.Port, $"POST {path} HTTP/1.1\r\nHost: 127.0.0.1:{server.Port}\r\n\r\n"));
        // Camera indices run 0 to 3 for the four connections, so index 4 is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(root + "frame/4")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(root + "other")).StatusCode);
        // These camera routes exist, but nothing has been received yet, so they answer with 204
        // and no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(root + "frame/0")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(root + "audio/0")).StatusCode);

        await Phone.Live(cameras[0], phone);
        var frame = await http.GetAsync(root + "frame/0");
        Assert.Equal("image/jpeg", frame.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Phone.Jpeg, await frame.Content.ReadAsByteArrayAsync());
        Assert.Equal("270", frame.Headers.GetValues("X-Rotation").Single());
        Assert.True(long.Parse(frame.Headers.GetValues("X-Time-Us").Single()) > 0);
        var sequence = long.Parse(frame.Headers.GetValues("X-Sequence").Single());
        // The after cursor is 5 past the frame just seen, so the request has to wait until a newer
        // frame arrives. The returned X-Sequence proves it did not answer with an older one.
        var waited = await http.GetAsync(root + $"frame/0?after={sequence + 5}");
        Assert.True(long.Parse(waited.Headers.GetValues("X-Sequence").Single()) > sequence + 5);

        using var status = JsonDocument.Parse(await http.GetStringAsync(root + "status"));
        Assert.Equal(2, status.RootElement.GetProperty("mode").GetInt32());
        var states = status.RootElement.GetProperty("cameras").EnumerateArray().ToArray();
        Assert.Equal(4, states.Length);
        Assert.True(states[0].GetProperty("live").GetBoolean());
        Assert.True(states[0].GetProperty("frames").GetInt64() > 0);
        // Only camera 0 is live; camera 1 has never connected and shows the initial status.
        Assert.Contains("low latency", states[0].GetProperty("status").GetString());
        Assert.Equal("Not connected", states[1].GetProperty("status").GetString());
        Assert.False(states[1].GetProperty("live").GetBoolean());

        // AudioAfter(-1) returns the whole queue. Using the second-to-last sequence as the cursor
        // ensures at least the last chunk follows it.
        var queued = cameras[0].AudioAfter(-1);
        var after = queued[^2].Sequence;
        var audio = await http.GetByteArrayAsync(root + $"audio/0?after={after}");
        var chunk = cameras[0].AudioAfter(after)[0];
        // The body is a run of records. Each has a 24-byte big-endian header (sequence as 8 bytes,
        // source microseconds as 8, rate as 4, PCM length as 4) followed by the PCM bytes.
        Assert.Equal(chunk.Sequence, BinaryPrimitives.ReadInt64BigEndian(audio));
        Assert.Equal(chunk.SourceUs, BinaryPrimitives.ReadInt64BigEndian(audio.AsSpan(8)));
        Assert.Equal(48000, BinaryPrimitives.ReadInt32BigEndian(audio.AsSpan(16)));
        Assert.Equal(1920, BinaryPrimitives.ReadInt32BigEndian(audio.AsSpan(20)));
        Assert.Equal(chunk.Pcm, audio[24..(24 + 1920)]);
        // Every record is 24 + 1920 = 1944 bytes here, so the body length has to be a whole
        // multiple of that.
        Assert.Equal(0, audio.Length % (24 + 1920));
        // The array elements are not in using declarations, so the test disposes them explicitly.
        foreach (var camera in cameras) camera.Dispose();
    }

    [Fact]
    public async Task The_feed_page_shows_a_live_frame_in_chromium()
    {
        using var phone = Phone.StandIn();
        using var camera = new PhoneConnection();
        using var server = new LocalFeedServer([camera, new(), new(), new()]);
        await Phone.Live(camera, phone);
        var profile = Directory.CreateTempSubdirectory("solocamera-chromium-");
        // Headless Chromium uses a throwaway profile directory and a 5000 ms virtual time budget
        // so the page's scripts can fetch frames, then dumps the final DOM to stdout.
        using var chromium = Process.Start(new ProcessStartInfo("chromium", [
            "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--user-data-dir=" + profile.FullName,
            "--virtual-time-budget=5000", "--dump-dom", server.Url]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is drained in the background so that a full pipe cannot stall the browser
        // before it writes the DOM.
        _ = chromium.StandardError.ReadToEndAsync();
        var dom = await chromium.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // A blob URL on the loopback origin shows that the page turned a fetched frame into an
        // image. There is one tile for each of the four cameras.
        Assert.Matches("<img[^>]* src=\"blob:http://127\\.0\\.0\\.1", dom);
        Assert.Equal(4, dom.Split("class=\"tile\"").Length - 1);
    }
}
