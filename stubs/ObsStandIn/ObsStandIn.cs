// Stand-in for OBS Studio (a host program, not rebuilt): it serves the OBS WebSocket protocol 5
// on 127.0.0.1 for the requests the receiver sends, over an in-memory set of scenes, inputs, the
// program scene and the virtual camera. It renders nothing: screenshots are blank PNGs, and the
// audio meters of browser sources are measured from their feed's audio route.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoloCamera.Stubs;

public sealed class ObsStandIn : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpListener listener = new();
    private readonly string password;
    private readonly bool recording;
    private readonly object gate = new();
    private readonly List<string> scenes = ["Scene"];
    private readonly Dictionary<string, (string Kind, JsonObject Settings, string Scene)> inputs = [];
    private string program = "Scene";
    private bool virtualCam;
    private int sceneItems;

    public ObsStandIn(int port, string password, bool recording = false)
    {
        this.password = password; this.recording = recording;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Accept();
    }

    public static async Task Main(string[] args)
    {
        var config = JsonNode.Parse(await File.ReadAllTextAsync(args[0]))!;
        if (!(bool)config["server_enabled"]!) { Console.Error.WriteLine("server_enabled is false"); return; }
        var port = (int)config["server_port"]!;
        using var obs = new ObsStandIn(port, (string?)config["server_password"] ?? "", args.Contains("--recording"));
        Console.WriteLine($"OBS stand-in serving WebSocket on 127.0.0.1:{port}");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task Accept()
    {
        while (listener.IsListening)
        {
            try
            {
                var context = await listener.GetContextAsync();
                if (context.Request.IsWebSocketRequest) _ = Serve((await context.AcceptWebSocketAsync(null)).WebSocket);
                else { context.Response.StatusCode = 400; context.Response.Close(); }
            }
            catch when (!listener.IsListening) { }
            catch (WebSocketException) { }
        }
    }

    private async Task Serve(WebSocket socket)
    {
        using (socket)
        using (var stop = new CancellationTokenSource())
        using (var sending = new SemaphoreSlim(1))
        try
        {
            async Task Send(object message)
            {
                await sending.WaitAsync();
                try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { sending.Release(); }
            }
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // obsWebSocketVersion is the fixed string "5" here, whereas OBS sends its full version
            // number.
            await Send(new { op = 0, d = new { obsWebSocketVersion = "5", rpcVersion = 1, authentication = password == "" ? null : new { challenge, salt } } });
            var identify = await Receive(socket);
            var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(
                Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt))) + challenge)));
            if ((int?)identify?["op"] != 1 || (password != "" && (string?)identify["d"]?["authentication"] != expected))
            {
                await socket.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                return;
            }
            await Send(new { op = 2, d = new { negotiatedRpcVersion = 1 } });
            if ((((int?)identify["d"]?["eventSubscriptions"] ?? 0) & 65536) != 0) _ = Meter(data => Send(new { op = 5, d = data }), stop.Token);
            while (await Receive(socket) is { } message)
            {
                if ((int?)message["op"] != 6) continue;
                var d = message["d"]!;
                var type = (string)d["requestType"]!;
                object? response = null; string? error = null;
                try { response = Handle(type, d["requestData"] as JsonObject ?? []); }
                catch (InvalidOperationException problem) { error = problem.Message; }
                // Every failure answers code 600 here, whereas OBS uses distinct codes, such as
                // 204 for an unknown request type and 300 for a missing field.
                await Send(new { op = 7, d = new {
                    requestType = type, requestId = (string?)d["requestId"],
                    requestStatus = new { result = error is null, code = error is null ? 100 : 600, comment = error },
                    responseData = response } });
            }
        }
        catch (Exception error) when (error is WebSocketException or IOException or OperationCanceledException) { }
        finally { stop.Cancel(); }
    }

    private static async Task<JsonNode?> Receive(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonNode.Parse(message.ToArray());
    }

    /// <summary>
    /// Applies one request to the state and answers with a snapshot, serialized after the lock. A missing scene or input, a taken name or an unknown
    /// request throws InvalidOperationException, which answers result false with its message.
    /// </summary>
    private object? Handle(string type, JsonObject data)
    {
        string Name(string field) => (string?)data[field] ?? throw new InvalidOperationException($"Missing field {field}.");
        string Scene(string field) => scenes.Contains(Name(field)) ? Name(field) : throw new InvalidOperationException($"No scene named {Name(field)}.");
        string Input(string field) => inputs.ContainsKey(Name(field)) ? Name(field) : throw new InvalidOperationException($"No input named {Name(field)}.");
        void Source(string field) { if (!scenes.Contains(Name(field))) Input(field); }
        void Free(string name) { if (scenes.Contains(name) || inputs.ContainsKey(name)) throw new InvalidOperationException($"A source named {name} already exists."); }
        lock (gate)
            switch (type)
            {
                case "GetStats":
                    // Only cpuUsage, memoryUsage and a fixed activeFps of 30 are sent, measured on
                    // this process; OBS's GetStats also reports disk space and render and output
                    // frame counts.
                    using (var process = System.Diagnostics.Process.GetCurrentProcess())
                        return new { cpuUsage = 100 * process.TotalProcessorTime / (DateTime.Now - process.StartTime), memoryUsage = process.WorkingSet64 / 1048576.0, activeFps = 30.0 };
                case "GetVideoSettings":
                    // Always 1920x1080 at 30 fps, where OBS reports its configured canvas and
                    // output.
                    return new { baseWidth = 1920, baseHeight = 1080, outputWidth = 1920, outputHeight = 1080, fpsNumerator = 30, fpsDenominator = 1 };
                case "GetRecordStatus" or "GetStreamStatus":
                    // Both answer only outputActive, set by --recording; OBS also returns fields
                    // such as outputTimecode and outputBytes.
                    return new { outputActive = recording };
                case "GetVirtualCamStatus":
                    return new { outputActive = virtualCam };
                case "StartVirtualCam" or "StopVirtualCam":
                    if (virtualCam == (type == "StartVirtualCam")) throw new InvalidOperationException(virtualCam ? "The virtual camera is already active." : "The virtual camera is not active.");
                    virtualCam = !virtualCam;
                    return null;
                case "GetSceneList":
                    return new { currentProgramSceneName = program, scenes = scenes.Select((s, i) => new { sceneName = s, sceneIndex = i }).ToArray() };
                case "CreateScene":
                    Free(Name("sceneName"));
                    scenes.Add(Name("sceneName"));
                    return null;
                case "RemoveScene":
                    var removed = Scene("sceneName");
                    scenes.Remove(removed);
                    foreach (var input in inputs.Where(i => i.Value.Scene == removed).ToList()) inputs.Remove(input.Key);
                    if (program == removed) program = scenes.FirstOrDefault() ?? "";
                    return null;
                case "GetCurrentProgramScene":
                    return new { currentProgramSceneName = program };
                case "SetCurrentProgramScene":
                    program = Scene("sceneName");
                    return null;
                case "GetInputList":
                    // The optional inputKind filter that OBS accepts is ignored, so every input is
                    // always listed.
                    return new { inputs = inputs.Select(i => new { inputName = i.Key, inputKind = i.Value.Kind, unversionedInputKind = i.Value.Kind }).ToArray() };
                case "CreateInput":
                    var scene = Scene("sceneName");
                    Free(Name("inputName"));
                    inputs[Name("inputName")] = (Name("inputKind"), data["inputSettings"]?.DeepClone() as JsonObject ?? [], scene);
                    return new { sceneItemId = ++sceneItems };
                case "RemoveInput":
                    inputs.Remove(Input("inputName"));
                    return null;
                case "GetInputSettings":
                    var found = inputs[Input("inputName")];
                    return new { inputKind = found.Kind, inputSettings = found.Settings.DeepClone() };
                case "SetInputSettings":
                    var target = inputs[Input("inputName")];
                    var settings = data["inputSettings"] as JsonObject ?? [];
                    if ((bool?)data["overlay"] ?? true)
                        foreach (var (key, value) in settings) target.Settings[key] = value?.DeepClone();
                    else inputs[Name("inputName")] = target with { Settings = (JsonObject)settings.DeepClone() };
                    return null;
                case "GetSourceFilterList":
                    Source("sourceName");
                    // Always an empty list, where OBS returns the source's filters.
                    return new { filters = Array.Empty<object>() };
                case "GetSourceScreenshot":
                    Source("sourceName");
                    // imageFormat is ignored and a PNG is always returned, where OBS requires
                    // imageFormat and encodes the image in it.
                    var width = (int?)data["imageWidth"] ?? 1920;
                    var height = (int?)data["imageHeight"] ?? 1080;
                    return new { imageData = "data:image/png;base64," + Convert.ToBase64String(BlankPng(width, height)) };
                default:
                    throw new InvalidOperationException($"Unknown request type {type}.");
            }
    }

    /// <summary>
    /// About every 50 ms, an InputVolumeMeters event with an entry for each browser source: the
    /// levels of the sound its feed page plays (?camera=N, else slot 0 in the grid or the mode's
    /// slot), read from the feed's audio route. Silent or unreachable gives 0.
    /// </summary>
    private async Task Meter(Func<object, Task> send, CancellationToken stop)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var cursors = new Dictionary<string, long>();
        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(50, stop);
            List<(string Name, string Url)> sources;
            lock (gate) sources = [.. inputs.Where(i => i.Value.Kind == "browser_source").Select(i => (i.Key, (string?)i.Value.Settings["url"] ?? ""))];
            var levels = new List<object>();
            foreach (var (name, url) in sources)
            {
                double peak = 0, power = 0; long samples = 0;
                try
                {
                    var feed = new Uri(url);
                    if (!feed.IsLoopback) throw new IOException("Only loopback feeds are metered.");
                    var camera = System.Web.HttpUtility.ParseQueryString(feed.Query)["camera"];
                    var page = feed.GetLeftPart(UriPartial.Path);
                    var slot = camera is not null ? int.Parse(camera)
                        : Math.Max(0, JsonNode.Parse(await http.GetStringAsync(page[..^4] + "status", stop))!["mode"]!.GetValue<int>());
                    var after = cursors.GetValueOrDefault(url, -1);
                    var body = await http.GetByteArrayAsync($"{page[..^4]}audio/{slot}?after={after}", stop);
                    for (var at = 0; at + 24 <= body.Length; )
                    {
                        cursors[url] = BinaryPrimitives.ReadInt64BigEndian(body.AsSpan(at));
                        var length = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(at + 20));
                        for (var i = 0; i < length; i += 2)
                        {
                            var sample = Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(body.AsSpan(at + 24 + i)) / 32768.0);
                            peak = Math.Max(peak, sample); power += sample * sample; samples++;
                        }
                        at += 24 + length;
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException || !stop.IsCancellationRequested) { }
                var magnitude = samples == 0 ? 0 : Math.Sqrt(power / samples);
                levels.Add(new { inputName = name, inputLevelsMul = new[] { new[] { magnitude, peak, peak } } });
            }
            await send(new { eventType = "InputVolumeMeters", eventIntent = 65536, eventData = new { inputs = levels } });
        }
    }

    /// <summary>
    /// A black RGB PNG of the asked size.
    /// </summary>
    private static byte[] BlankPng(int width, int height)
    {
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var header = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(header, 4);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, System.IO.Hashing.Crc32.HashToUInt32([.. header[4..], .. data]));
            png.Write(header); png.Write(data); png.Write(crc);
        }
        var info = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(info, width);
        BinaryPrimitives.WriteInt32BigEndian(info.AsSpan(4), height);
        info[8] = 8; info[9] = 2;
        Chunk("IHDR", info);
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            zlib.Write(new byte[height * (1 + width * 3)]);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    public void Dispose() => listener.Close();
}
