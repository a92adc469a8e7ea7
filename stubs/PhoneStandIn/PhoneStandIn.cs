// Stand-in for the phone app (a device, not rebuilt): it plays the phone's end of the camera link
// and of QR pairing on loopback, sending the given JPEG files and a 440 Hz tone instead of a camera
// and a microphone.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SoloCamera.Windows;

namespace SoloCamera.Stubs;

public sealed class PhoneStandIn : IDisposable
{
    private readonly TcpListener listener;
    private readonly byte[] key;
    private readonly byte[][] jpegs;
    private readonly int fps, rotation;
    private readonly CancellationTokenSource stop = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public int Port { get; }

    public PhoneStandIn(string key, int port, byte[][] jpegs, int fps = 30, int rotation = 0)
    {
        this.key = Convert.FromHexString(key);
        this.jpegs = jpegs; this.fps = fps; this.rotation = rotation;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Accept();
    }

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        var options = new[] { "--key", "--port", "--fps", "--rotation", "--pair", "--host" };
        var files = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !options.Contains(args[i - 1]))).ToArray();
        var key = Option("--key", "");
        var port = int.Parse(Option("--port", "48731"));
        using var phone = new PhoneStandIn(key, port, files.Select(File.ReadAllBytes).ToArray(), int.Parse(Option("--fps", "30")), int.Parse(Option("--rotation", "0")));
        Console.WriteLine($"Phone stand-in listening on 127.0.0.1:{phone.Port}");
        var pair = Option("--pair", "");
        if (pair != "")
        {
            await Pair(pair, Option("--host", "127.0.0.1"), port == 48732 ? key + ":48732" : key);
            Console.WriteLine("Paired");
        }
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>
    /// The phone's end of QR pairing. code is "solocamera-desktop:1:host:port:secret" or a file to
    /// wait for that holds it; host, not the address in the code, is where it connects.
    /// </summary>
    public static async Task Pair(string code, string host, string registered)
    {
        while (!code.StartsWith("solocamera-desktop:"))
        {
            if (File.Exists(code) && File.ReadAllText(code).Trim() is { Length: > 0 } text) code = text;
            else await Task.Delay(200);
        }
        var parts = code.Split(':');
        using var client = new TcpClient();
        await client.ConnectAsync(host, int.Parse(parts[3]));
        var stream = client.GetStream();
        var challenge = new byte[32];
        await stream.ReadExactlyAsync(challenge);
        using var aes = SessionKey(Convert.FromHexString(parts[4]), challenge);
        long sent = 0, received = 0;
        await Send(stream, aes, "HELLO-v1"u8.ToArray(), 2, sent++);
        if (Encoding.UTF8.GetString(await Read(stream, aes, 1, received++)) != "APPROVED") throw new IOException("Pairing not approved");
        await Send(stream, aes, Encoding.UTF8.GetBytes(registered), 2, sent++);
        if (Encoding.UTF8.GetString(await Read(stream, aes, 1, received++)) != "REGISTERED") throw new IOException("Key not registered");
    }

    private async Task Accept()
    {
        try
        {
            while (true) _ = Serve(await listener.AcceptTcpClientAsync(stop.Token));
        }
        catch when (stop.IsCancellationRequested) { }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            var challenge = RandomNumberGenerator.GetBytes(32);
            await stream.WriteAsync(challenge, stop.Token);
            using var aes = SessionKey(key, challenge);
            long sent = 0;
            // A receiver with the wrong key fails here and gets the connection closed.
            if (Encoding.UTF8.GetString(await Read(stream, aes, 1, 0)) != "HELLO-v1") return;
            // Approves at once, whereas the phone holds APPROVED until its user confirms, as the
            // receiver's prompt to approve on the phone shows.
            await Send(stream, aes, "APPROVED"u8.ToArray(), 2, sent++);
            long videos = 0, sounds = 0;
            var start = clock.Elapsed;
            while (true)
            {
                var video = jpegs.Length == 0 ? TimeSpan.MaxValue : TimeSpan.FromSeconds(videos / (double)fps);
                var sound = TimeSpan.FromMilliseconds(20 * sounds);
                var wait = (video < sound ? video : sound) - (clock.Elapsed - start);
                if (wait > TimeSpan.Zero) { await Task.Delay(wait, stop.Token); continue; }
                var now = (long)clock.Elapsed.TotalMicroseconds;
                byte[] packet;
                if (video < sound)
                {
                    var jpeg = jpegs[videos++ % jpegs.Length];
                    packet = new byte[13 + jpeg.Length];
                    packet[0] = 1;
                    BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), rotation);
                    BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(5), now);
                    jpeg.CopyTo(packet, 13);
                }
                else
                {
                    // 20 ms of a 440 Hz tone at 48 kHz, its phase carried on from the last packet.
                    packet = new byte[13 + 960 * 2];
                    packet[0] = 5;
                    BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(1), now);
                    BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(9), 48000);
                    for (var i = 0; i < 960; i++)
                        BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(13 + i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * (sounds * 960 + i) / 48000)));
                    sounds++;
                }
                await Send(stream, aes, packet, 2, sent++);
            }
        }
        catch { }
    }

    private static AesGcm SessionKey(byte[] secret, byte[] challenge) =>
        new(SHA256.HashData([.. "SoloCamera-v1"u8, .. secret, .. challenge])[..16], 16);

    private static async Task Send(NetworkStream stream, AesGcm aes, byte[] plain, int direction, long sequence)
    {
        var data = PhoneConnection.Encrypt(aes, plain, direction, sequence);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
        await stream.WriteAsync(header);
        await stream.WriteAsync(data);
    }

    private static async Task<byte[]> Read(NetworkStream stream, AesGcm aes, int direction, long sequence)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(data);
        return PhoneConnection.Decrypt(aes, data, direction, sequence);
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
