using System.Net;
using System.Net.Sockets;
using SoloCamera.Stubs;
using SoloCamera.Windows;

namespace SoloCamera.Tests;

/// <summary>
/// Tests that need the fixed phone ports 48731 or 48732 share this collection, so they never run
/// at once.
/// </summary>
[CollectionDefinition("Fixed ports")]
public sealed class FixedPorts;

public static class Phone
{
    public const string Key = "00112233445566778899aabbccddeeff";
    public static readonly byte[] Jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "frame.jpg"));

    public static PhoneStandIn StandIn(int port = 0, int rotation = 0) => new(Key, port, [Jpeg], 30, rotation);

    /// <summary>
    /// Connects camera to the stand-in and waits for its first frames.
    /// </summary>
    public static async Task Live(PhoneConnection camera, PhoneStandIn phone, long frames = 3)
    {
        camera.Connect("127.0.0.1", Key, phone.Port);
        await Until(() => camera.Frames >= frames || !camera.Running);
        Assert.True(camera.Running, camera.Status);
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        for (var wait = 0; wait < seconds * 20 && !condition(); wait++) await Task.Delay(50);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("solocamera-").FullName, name);
}
