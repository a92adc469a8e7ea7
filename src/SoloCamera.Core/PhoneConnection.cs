/*
 * Runs one encrypted phone camera session in the background and keeps its latest frame and recent
 * audio for callers on other threads. Connect checks the key, installs a new cancellation source
 * under gate and starts Run chained after the previous run, so the old socket is closed before a
 * new one opens. Run derives a per-session AES-GCM key from the pairing secret and the phone's
 * challenge, does the hello and approval exchange, then reads packets until it is cancelled, times
 * out or the stream closes. Every state change goes through Update, which drops changes from a
 * superseded link and wakes WaitForNewFrame; audio is polled through AudioAfter with the last
 * sequence seen.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SoloCamera.Windows;

/// <summary>
/// One phone camera link. The phone listens and this end connects, reads the phone's 32-byte
/// challenge, says HELLO-v1 and waits for the phone's APPROVED; then the phone sends video (type 1)
/// and audio (type 5) packets. Every message is a 4-byte big-endian length and an AES-GCM packet
/// whose nonce is the direction (1 receiver to phone, 2 phone to receiver) and its sequence.
/// </summary>
public sealed class PhoneConnection : IDisposable
{
    /// <summary>
    /// Guards link, stopped, changed, audio and the public properties, so a change applied by
    /// Update is seen whole.
    /// </summary>
    private readonly object gate = new();
    private readonly Queue<LiveAudioFrame> audio = new();
    private long audioSequence;
    private CancellationTokenSource? link;
    private Task stopped = Task.CompletedTask;
    /// <summary>
    /// Completed and replaced on every applied change; asynchronous continuations keep waiters from
    /// running inside the lock that completes it.
    /// </summary>
    private TaskCompletionSource<bool> changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool Running { get; private set; }
    public string Status { get; private set; } = "Not connected";
    public long Frames { get; private set; }
    public CameraFrame? Latest { get; private set; }

    /// <summary>
    /// The result is the ciphertext followed by the 16-byte tag, so the 8-byte HELLO-v1 becomes 24
    /// bytes and its length header says 24.
    /// </summary>
    public static byte[] Encrypt(AesGcm aes, byte[] plain, int direction, long sequence)
    {
        var data = new byte[plain.Length + 16];
        aes.Encrypt(Nonce(direction, sequence), plain, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length));
        return data;
    }

    /// <summary>
    /// A tag that does not verify throws CryptographicException, which Run reports as a wrong
    /// pairing key.
    /// </summary>
    public static byte[] Decrypt(AesGcm aes, byte[] data, int direction, long sequence)
    {
        if (data.Length < 16) throw new CryptographicException("Packet too short");
        var plain = new byte[data.Length - 16];
        aes.Decrypt(Nonce(direction, sequence), data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain);
        return plain;
    }

    /// <summary>
    /// Bytes 0-3 hold the direction and bytes 4-11 the sequence, both big-endian: direction 2,
    /// sequence 3 gives 00 00 00 02, seven zero bytes, then 03. Each side counts its own direction
    /// from 0, so under one key a nonce repeats only if a sequence is reused.
    /// </summary>
    private static byte[] Nonce(int direction, long sequence)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt32BigEndian(nonce, direction);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), sequence);
        return nonce;
    }

    /// <summary>
    /// key is 32 hex digits, or "key:port" as a phone in screen mode registers it; then that port
    /// is used. The link runs in the background and ends any link already running.
    /// </summary>
    public void Connect(string host, string key, int port)
    {
        // "abc:1:2" splits into three parts and is refused; with two parts the second overwrites
        // the port argument, so a 32-digit key followed by ":48732" uses port 48732 whatever port
        // was passed.
        var parts = key.Split(':');
        if (string.IsNullOrWhiteSpace(host) || parts.Length > 2 || parts[0].Length != 32 || !parts[0].All(Uri.IsHexDigit) ||
            (parts.Length == 2 && (!int.TryParse(parts[1], out port) || port is < 1 or > 65535)))
            throw new ArgumentException("Enter the phone's address and its 32-character pairing key.");
        var secret = Convert.FromHexString(parts[0]);
        CancellationTokenSource? old;
        // Resetting the state and installing the new source in one locked step means any later
        // Update from the old run sees link != current and is dropped.
        lock (gate)
        {
            old = link;
            var current = link = new CancellationTokenSource();
            Running = true; Frames = 0; Latest = null; audio.Clear();
            Status = $"Connecting to {host}…";
            var previous = stopped;
            // Run awaits previous before connecting, so runs never overlap even when Connect is
            // called again quickly.
            stopped = Task.Run(() => Run(previous, host, port, secret, current));
        }
        // Cancelled after the lock is left, so callbacks registered on the old token run without
        // gate held.
        old?.Cancel();
    }

    private async Task Run(Task previous, string host, int port, byte[] secret, CancellationTokenSource current)
    {
        var token = current.Token;
        var approved = false;
        var reason = "Disconnected";
        try
        {
            await previous;
            using var client = new TcpClient { NoDelay = true };
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Adds a 5-second limit to the link's token; the filter turns a timeout or socket
                // error into an IOException naming host and port, while a Disconnect or
                // replacement falls through to the first catch below.
                connect.CancelAfter(5000);
                try { await client.ConnectAsync(host, port, connect.Token); }
                catch (Exception error) when (!token.IsCancellationRequested)
                { throw new IOException($"Unable to reach the phone at {host}:{port}. {error.Message}"); }
            }
            var stream = client.GetStream();
            // Each read gets its own limit: a timeout throws OperationCanceledException while the
            // link token is still live, and an early close throws EndOfStreamException from
            // ReadExactlyAsync.
            async Task<byte[]> Receive(byte[] data, int seconds)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(seconds * 1000);
                await stream.ReadExactlyAsync(data, timeout.Token);
                return data;
            }
            var challenge = await Receive(new byte[32], 10);
            // The session key is the first 16 bytes of SHA-256 over "SoloCamera-v1", the secret
            // and the challenge, an AES-128 key; a fresh challenge per connection gives a fresh
            // key, which lets both sequences restart at 0.
            var material = "SoloCamera-v1"u8.ToArray().Concat(secret).Concat(challenge).ToArray();
            var sessionKey = SHA256.HashData(material)[..16];
            CryptographicOperations.ZeroMemory(material);
            using var aes = new AesGcm(sessionKey, 16);
            CryptographicOperations.ZeroMemory(sessionKey);
            long sent = 0, received = 0;
            async Task<byte[]> Read(int seconds)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(await Receive(new byte[4], seconds));
                // Under 16 bytes cannot hold a tag, and a length with its top bit set reads as
                // negative and fails too; the upper bound stops a huge allocation before the body
                // is read.
                if (length < 16 || length > 8_000_000) throw new IOException("The phone sent an invalid packet.");
                return Decrypt(aes, await Receive(new byte[length], seconds), 2, received++);
            }
            var hello = Encrypt(aes, "HELLO-v1"u8.ToArray(), 1, sent++);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, hello.Length);
            await stream.WriteAsync(header, token);
            await stream.WriteAsync(hello, token);
            Update(current, () => Status = "Approve the camera connection on your phone.");
            // The header and body reads each get 60 seconds, time for the user to answer on the
            // phone; any reply but APPROVED ends the link.
            if (Encoding.UTF8.GetString(await Read(60)) != "APPROVED") throw new IOException("The phone declined the camera connection.");
            approved = true;
            Update(current, () => Status = $"Live from {host} · encrypted, low latency");
            while (true)
            {
                var packet = await Read(10);
                // Video layout: type 1, rotation as int32 at byte 1, source microseconds as int64
                // at byte 5, image bytes from 13. Other types and short packets are skipped, but a
                // malformed type 5 packet throws in AcceptAudio and ends the link.
                if (packet.Length >= 13 && packet[0] == 1)
                {
                    var rotation = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(1));
                    var sourceUs = BinaryPrimitives.ReadInt64BigEndian(packet.AsSpan(5));
                    // Frames restarts at 0 on Connect, so Sequence is the frame's ordinal within
                    // this link; packet[13..] copies the image into its own array.
                    Update(current, () => { Frames++; Latest = new CameraFrame(packet[13..], rotation, Frames, DateTime.UtcNow, sourceUs); });
                }
                else if (packet.Length > 0 && packet[0] == 5) AcceptAudio(packet);
            }
        }
        catch when (token.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            // Only read timeouts reach here, because the first catch takes cancellations of the
            // link and connect timeouts are already IOExceptions; before approval this covers the
            // 10-second challenge wait and the 60-second approval wait.
            reason = approved ? "The phone sent nothing for 10 seconds." : "The phone did not answer in time.";
        }
        catch (CryptographicException) { reason = "Wrong pairing key: the phone's packets could not be decrypted."; }
        catch (Exception error) when (!approved && error is EndOfStreamException or IOException { InnerException: SocketException })
        {
            // Before approval, an early end of stream or socket failure is reported as a key
            // problem; after approval an end of stream falls to the next catch and any other error
            // to the last.
            reason = "The phone closed the connection before approving it. Check the pairing key.";
        }
        catch (EndOfStreamException) { reason = "The phone ended the connection."; }
        catch (Exception error) { reason = error.Message; }
        // After a replacing Connect, link no longer equals current and this final change is
        // dropped, so the new link's Status and Running stay.
        Update(current, () => { Running = false; Latest = null; audio.Clear(); Status = reason; });
    }

    /// <summary>
    /// Applies a change only while current is still the running link, and wakes frame waiters.
    /// </summary>
    private void Update(CancellationTokenSource current, Action change)
    {
        lock (gate)
        {
            if (link != current) return;
            change();
            changed.TrySetResult(true);
            changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// The first frame whose Sequence is greater than after, or null once the link ends.
    /// </summary>
    public async Task<CameraFrame?> WaitForNewFrame(long after, CancellationToken token)
    {
        // The check and the capture of changed.Task share one lock, so a change landing between
        // them cannot be missed. A caller still holding 100 from an earlier link waits until the
        // new link reaches frame 101.
        while (true)
        {
            Task wake;
            lock (gate)
            {
                if (Latest is { } frame && frame.Sequence > after) return frame;
                if (!Running) return null;
                wake = changed.Task;
            }
            await wake.WaitAsync(token);
        }
    }

    /// <summary>
    /// packet is a whole audio packet: type 5, source microseconds (int64 big-endian), rate
    /// (int32 big-endian), then 16-bit little-endian mono PCM. The queue keeps the newest 320 ms.
    /// </summary>
    public void AcceptAudio(byte[] packet)
    {
        // Audio layout: source microseconds at byte 1, rate at byte 9, PCM from byte 13; 15 bytes
        // is the shortest packet holding one sample.
        if (packet.Length < 15 || packet[0] != 5 || (packet.Length - 13) % 2 != 0) throw new IOException("Invalid audio packet");
        var sourceUs = BinaryPrimitives.ReadInt64BigEndian(packet.AsSpan(1));
        var rate = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(9));
        // At 48 kHz a 1920-byte block is 960 samples, 20 ms, so 16 such packets (320 ms) are kept
        // and a 17th drops the oldest. A rate of 0 gives an infinite duration, which empties the
        // queue, the new packet included.
        lock (gate)
        {
            // audioSequence is never reset by Connect, so a cursor from an earlier link still
            // orders correctly.
            audio.Enqueue(new LiveAudioFrame(++audioSequence, sourceUs, rate, packet[13..], DateTime.UtcNow));
            while (audio.Sum(a => a.Pcm.Length / 2 * 1000.0 / a.Rate) > 320) audio.Dequeue();
        }
    }

    /// <summary>
    /// A copy, oldest first; since only about 320 ms is kept, a caller polling less often than that
    /// loses the older audio.
    /// </summary>
    public LiveAudioFrame[] AudioAfter(long after)
    {
        lock (gate) return audio.Where(a => a.Sequence > after).ToArray();
    }

    /// <summary>
    /// Leaves link in place, so the run's final Update still applies: Running turns false and
    /// Status becomes "Disconnected".
    /// </summary>
    public void Disconnect()
    {
        CancellationTokenSource? current;
        lock (gate) current = link;
        current?.Cancel();
    }

    /// <summary>
    /// The newest run awaited every earlier one first, so when this completes no run is left,
    /// unless Connect has started another since.
    /// </summary>
    public Task WaitStopped()
    {
        lock (gate) return stopped;
    }

    /// <summary>
    /// Only cancels; it returns before the run has closed its socket.
    /// </summary>
    public void Dispose() => Disconnect();
}
