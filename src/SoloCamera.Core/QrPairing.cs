using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SoloCamera.Windows;

public sealed class QrPairing : IDisposable {
    private readonly TcpListener listener = new(IPAddress.Any, 0);
    private readonly Action<string,string> paired;
    private readonly CancellationTokenSource stop = new(TimeSpan.FromMinutes(2));
    public int Port { get; }
    public string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public string Status { get; private set; } = "Scan with Solo Camera → Webcam on your phone.";

    public QrPairing(Action<string,string> paired) {
        this.paired = paired; listener.Start(4); Port = ((IPEndPoint)listener.LocalEndpoint).Port; _ = Accept();
    }
    private async Task Accept() {
        try {
            while (!stop.IsCancellationRequested) {
                using var client = await listener.AcceptTcpClientAsync(stop.Token);
                try {
                    client.NoDelay = true;
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token); timeout.CancelAfter(8000);
                    var token = timeout.Token; var stream = client.GetStream();
                    var challenge = RandomNumberGenerator.GetBytes(32);
                    await stream.WriteAsync(challenge, token);
                    var material = "SoloCamera-v1"u8.ToArray().Concat(Convert.FromHexString(Secret)).Concat(challenge).ToArray();
                    var key = SHA256.HashData(material)[..16];
                    CryptographicOperations.ZeroMemory(material);
                    using var aes = new AesGcm(key, 16);
                    CryptographicOperations.ZeroMemory(key);
                    long received = 0, sent = 0;
                    async Task<byte[]> Read() {
                        var header = new byte[4]; await stream.ReadExactlyAsync(header, token);
                        int n = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
                        if (n < 16 || n > 1024) throw new IOException("Invalid pairing packet");
                        var data = new byte[n]; await stream.ReadExactlyAsync(data, token);
                        return PhoneConnection.Decrypt(aes, data, 2, received++);
                    }
                    async Task Send(string text) {
                        var data = PhoneConnection.Encrypt(aes, System.Text.Encoding.UTF8.GetBytes(text), 1, sent++);
                        var header = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
                        await stream.WriteAsync(header, token); await stream.WriteAsync(data, token);
                    }
                    if (System.Text.Encoding.UTF8.GetString(await Read()) != "HELLO-v1") throw new IOException("Invalid handshake");
                    await Send("APPROVED");
                    string secret = System.Text.Encoding.UTF8.GetString(await Read());
                    string[] secretParts = secret.Split(':');
                    if (secretParts.Length > 2 || secretParts[0].Length != 32 || secretParts[0].Any(c => !Uri.IsHexDigit(c)) || (secretParts.Length == 2 && (!int.TryParse(secretParts[1], out int screenPort) || screenPort != 48732))) throw new IOException("Invalid camera key");
                    string address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
                    await Send("REGISTERED");
                    Status = "Phone found. Approve the camera connection on your phone.";
                    listener.Stop();
                    paired(address, secret);
                    break;
                } catch (Exception) when (!stop.IsCancellationRequested) {
                    Status = "Unable to pair. Check the network and scan this code again.";
                }
            }
        } catch when (stop.IsCancellationRequested) {
        } finally {
            listener.Stop();
            if (stop.IsCancellationRequested) Status = "Code expired. Close this window and choose Pair by QR again.";
        }
    }
    public string Code(string host) => $"solocamera-desktop:1:{host}:{Port}:{Secret}";
    public static string[] Addresses() => [.. NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.")).Select(a => a.ToString()).Distinct()];
    public void Dispose() { stop.Cancel(); listener.Stop(); }
}
