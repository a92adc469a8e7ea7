/*
 * Speaks the obs-websocket JSON protocol with OBS on the loopback address. Connect performs the
 * hello/identify handshake, and after that Request sends one op 6 message and waits for the op 7
 * reply carrying the same id. Setup and StartWebcam are built from Request calls: Setup builds the
 * Solo Camera scenes and StartWebcam starts the virtual camera. A semaphore lets only one Request
 * run at a time because each one reads the socket until its own reply arrives; Connect is not
 * gated and must finish before any Request. Dispose cancels the shared token and disposes the
 * socket.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SoloCamera.Windows;

public sealed class ObsBridge : IDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim gate = new(1);
    private readonly CancellationTokenSource stop = new();

    public event Action<JsonElement>? Event;

    public async Task Connect(int port, string password, int subscriptions = 0)
    {
        // WaitAsync limits the connect to 5 seconds by throwing TimeoutException.
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), stop.Token).WaitAsync(TimeSpan.FromSeconds(5));
        var hello = (await Receive()).GetProperty("d");
        string? authentication = null;
        // If the hello has no authentication object, authentication stays null and the identify
        // message carries no proof.
        if (hello.TryGetProperty("authentication", out var auth))
        {
            var salt = auth.GetProperty("salt").GetString();
            var challenge = auth.GetProperty("challenge").GetString();
            // The proof is two rounds of SHA-256 then Base64: first over password + salt, then
            // over that Base64 text + challenge.
            var secret = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
            authentication = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
        }
        // subscriptions is sent unchanged as the event mask; IntegrationTest and ObsDiagnostics
        // both use the default 0.
        await Send(new { op = 1, d = new { rpcVersion = 1, authentication, eventSubscriptions = subscriptions } });
        var identified = await Receive();
        // Any reply other than op 2 is treated as a failed login.
        if (identified.GetProperty("op").GetInt32() != 2) throw new IOException("OBS authentication failed");
    }

    public async Task<JsonElement> Request(string type, object? data = null)
    {
        await gate.WaitAsync();
        try
        {
            // A fresh GUID per request lets the loop ignore replies that carry other ids.
            var id = Guid.NewGuid().ToString();
            await Send(new { op = 6, d = new { requestType = type, requestId = id, requestData = data ?? new { } } });
            while (true)
            {
                var response = await Receive();
                switch (response.GetProperty("op").GetInt32())
                {
                    case 5:
                        // Events that arrive while a request waits go to Event subscribers before
                        // reading continues; events are read only inside Request.
                        Event?.Invoke(response.GetProperty("d"));
                        break;
                    case 7:
                        var result = response.GetProperty("d");
                        // A reply for a different id is dropped, and the loop keeps reading.
                        if (result.GetProperty("requestId").GetString() != id) break;
                        var status = result.GetProperty("requestStatus");
                        if (!status.GetProperty("result").GetBoolean())
                            throw new IOException(status.TryGetProperty("comment", out var comment) ? comment.GetString() : type + " failed");
                        // A reply without responseData yields a default JsonElement.
                        return result.TryGetProperty("responseData", out var responseData) ? responseData.Clone() : default;
                }
            }
        }
        finally { gate.Release(); }
    }

    public async Task Setup(string url)
    {
        // Setup refuses to change scenes while OBS is recording or streaming.
        foreach (var operation in new[] { "GetRecordStatus", "GetStreamStatus" })
        {
            var output = await Request(operation);
            if (output.GetProperty("outputActive").GetBoolean())
                throw new IOException("Stop OBS recording and streaming before setting up webcam scenes.");
        }
        var settings = await Request("GetVideoSettings");
        var width = settings.GetProperty("baseWidth").GetInt32();
        var height = settings.GetProperty("baseHeight").GetInt32();
        var scenesResult = await Request("GetSceneList");
        var scenes = scenesResult.GetProperty("scenes").EnumerateArray().Select(x => x.GetProperty("sceneName").GetString()!).ToHashSet();
        var inputsResult = await Request("GetInputList");
        var inputs = inputsResult.GetProperty("inputs").EnumerateArray().Select(x => x.GetProperty("inputName").GetString()!).ToHashSet();
        // camera -1 builds the Program scene with the plain feed URL, and 0 to 3 build Camera 1 to
        // Camera 4 with ?camera=0 to ?camera=3. For example, camera 2 gives the scene "Solo Camera
        // · Camera 3" and the URL feed?camera=2.
        for (var camera = -1; camera < 4; camera++)
        {
            var name = camera < 0 ? "Solo Camera · Program" : $"Solo Camera · Camera {camera + 1}";
            var input = name + " Feed";
            if (!scenes.Contains(name)) await Request("CreateScene", new { sceneName = name });
            // Each browser source is sized to the OBS base canvas read above.
            var source = new { url = camera < 0 ? url : url + "?camera=" + camera, width, height, fps = 30, reroute_audio = true, shutdown = true, restart_when_active = true };
            // If an input with this name already exists in any scene, its settings are merged in
            // with overlay, and it is not added to this scene; otherwise it is created inside the
            // scene.
            if (inputs.Contains(input)) await Request("SetInputSettings", new { inputName = input, inputSettings = source, overlay = true });
            else await Request("CreateInput", new { sceneName = name, inputName = input, inputKind = "browser_source", inputSettings = source, sceneItemEnabled = true });
        }
        await Request("SetCurrentProgramScene", new { sceneName = "Solo Camera · Program" });
    }

    public async Task StartWebcam()
    {
        var previous = await Request("GetVirtualCamStatus");
        // This refuses a virtual camera that is already running, whereas IntegrationTest reuses
        // one.
        if (previous.GetProperty("outputActive").GetBoolean())
            throw new IOException("The OBS virtual camera is already in use. Stop it in OBS before starting this session.");
        await Request("StartVirtualCam");
        // Polls every 200 ms, about 6 seconds in all, before giving up.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            await Task.Delay(200);
            var status = await Request("GetVirtualCamStatus");
            if (status.GetProperty("outputActive").GetBoolean()) return;
        }
        throw new IOException("OBS did not start its virtual camera. Check OBS for an output error and close other OBS instances using the virtual camera.");
    }

    private async Task<JsonElement> Receive()
    {
        using var ms = new MemoryStream();
        // Messages larger than the 64 KiB buffer arrive as several fragments, which are appended
        // until EndOfMessage; past 8,000,000 bytes in total, the read fails.
        var buffer = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            // Each fragment read must finish within 10 seconds, or WaitAsync throws
            // TimeoutException.
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token).WaitAsync(TimeSpan.FromSeconds(10));
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("OBS disconnected");
            ms.Write(buffer, 0, result.Count);
            if (ms.Length > 8_000_000) throw new IOException("OBS response too large");
        } while (!result.EndOfMessage);
        // Clone lets the element outlive its JsonDocument, which is disposed to return its buffers.
        using var document = JsonDocument.Parse(ms.ToArray());
        return document.RootElement.Clone();
    }

    private Task Send(object value)
    {
        // Each message goes out as one complete text frame; Send has no lock of its own and relies
        // on callers not sending concurrently.
        return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))), WebSocketMessageType.Text, true, stop.Token);
    }

    public void Dispose()
    {
        stop.Cancel();
        socket.Dispose();
    }
}
