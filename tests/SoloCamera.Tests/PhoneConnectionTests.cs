/*
 * Tests PhoneConnection on its own and against Phone.StandIn. The static Encrypt and Decrypt bind
 * each packet to a direction and a sequence number. Connect validates its host and key before any
 * state changes. A live link delivers frames and 20 ms audio chunks, and Disconnect clears them.
 * Reconnecting restarts the frame count, and the audio queue is fed directly through AcceptAudio.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using SoloCamera.Windows;

namespace SoloCamera.Tests;

public class PhoneConnectionTests
{
    [Fact]
    public void Packets_round_trip_and_reject_another_sequence_direction_or_byte()
    {
        // AES-GCM here uses a random 16-byte key and a 16-byte tag.
        using var aes = new AesGcm(RandomNumberGenerator.GetBytes(16), 16);
        byte[] plain = [1, 2, 3, 4];
        var data = PhoneConnection.Encrypt(aes, plain, 2, 7);
        // The output is only 16 bytes longer than the input, which is the tag. Any nonce has to
        // come from the 2 and the 7 rather than from the packet.
        Assert.Equal(plain.Length + 16, data.Length);
        Assert.Equal(plain, PhoneConnection.Decrypt(aes, data, 2, 7));
        Assert.ThrowsAny<CryptographicException>(() => PhoneConnection.Decrypt(aes, data, 2, 8));
        Assert.ThrowsAny<CryptographicException>(() => PhoneConnection.Decrypt(aes, data, 1, 7));
        // Flipping one bit of the last byte, which lies in the tag, makes authentication fail.
        data[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => PhoneConnection.Decrypt(aes, data, 2, 7));
    }

    [Fact]
    public void Connect_rejects_a_malformed_key_or_an_empty_host_before_anything_changes()
    {
        using var camera = new PhoneConnection();
        // Rejected keys include too short, 31 characters plus a non-hex "g", a non-numeric port
        // suffix, and two suffixes. An empty host is also rejected.
        foreach (var (host, key) in new[] { ("127.0.0.1", "bad"), ("127.0.0.1", Phone.Key[..31] + "g"), ("127.0.0.1", Phone.Key + ":port"),
                     ("127.0.0.1", Phone.Key + ":1:2"), ("", Phone.Key) })
            Assert.Throws<ArgumentException>(() => camera.Connect(host, key, 48731));
        // Every rejection leaves the connection stopped with its initial status.
        Assert.False(camera.Running);
        Assert.Equal("Not connected", camera.Status);
    }

    [Fact]
    public async Task The_link_goes_live_with_frames_and_sound_and_disconnect_clears_it()
    {
        using var phone = Phone.StandIn(rotation: 90);
        using var camera = new PhoneConnection();
        await Phone.Live(camera, phone, 5);
        Assert.Contains("low latency", camera.Status);
        var first = camera.Latest!;
        Assert.Equal(90, first.Rotation);
        Assert.Equal(Phone.Jpeg, first.Jpeg);
        Assert.True(first.SourceUs > 0);
        var next = await camera.WaitForNewFrame(first.Sequence, CancellationToken.None);
        Assert.True(next!.Sequence > first.Sequence && next.SourceUs > first.SourceUs);
        var sound = camera.AudioAfter(-1);
        Assert.NotEmpty(sound);
        Assert.All(sound, chunk => Assert.Equal((48000, 1920), (chunk.Rate, chunk.Pcm.Length)));
        // No frame can have sequence long.MaxValue, so this wait ends only when the link stops.
        // Disconnect makes it return null.
        var waiting = camera.WaitForNewFrame(long.MaxValue, CancellationToken.None);
        camera.Disconnect();
        await camera.WaitStopped();
        Assert.Null(await waiting);
        Assert.False(camera.Running);
        Assert.Null(camera.Latest);
        Assert.Empty(camera.AudioAfter(-1));
        Assert.Equal("Disconnected", camera.Status);
    }

    [Fact]
    public async Task A_wrong_key_or_no_phone_ends_the_link_with_the_reason()
    {
        using var phone = Phone.StandIn();
        using var camera = new PhoneConnection();
        camera.Connect("127.0.0.1", "ffeeddccbbaa99887766554433221100", phone.Port);
        await camera.WaitStopped();
        Assert.False(camera.Running);
        Assert.Contains("key", camera.Status);

        camera.Connect("127.0.0.1", Phone.Key, Phone.FreePort());
        await camera.WaitStopped();
        Assert.False(camera.Running);
        Assert.StartsWith("Unable to reach the phone", camera.Status);
    }

    [Fact]
    public async Task Connecting_again_ends_the_old_link_and_counts_frames_anew()
    {
        using var phone = Phone.StandIn();
        using var camera = new PhoneConnection();
        await Phone.Live(camera, phone, 20);
        await Phone.Live(camera, phone);
        // The earlier link reached at least 20, so a sequence of 1 to 10 shows that counting
        // restarted with the new link.
        Assert.InRange(camera.Latest!.Sequence, 1, 10);
        Assert.Contains("low latency", camera.Status);
    }

    [Fact]
    public void The_audio_queue_keeps_320_ms_gives_what_follows_the_cursor_and_rejects_malformed_packets()
    {
        using var camera = new PhoneConnection();
        // The 13-byte header is a type byte (5 for audio), then an 8-byte big-endian source time
        // in microseconds at offset 1, then a 4-byte rate at offset 9. Here 1920 PCM bytes follow.
        var packet = new byte[13 + 1920];
        packet[0] = 5;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(9), 48000);
        // Thirty packets are spaced 20 000 µs apart. Sequence numbers start at 1, so they run from
        // 1 to 30.
        for (var i = 0; i < 30; i++)
        {
            BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(1), i * 20_000);
            camera.AcceptAudio(packet);
        }
        var queued = camera.AudioAfter(-1);
        // Sixteen 20 ms chunks make 320 ms, so only sequences 15 to 30 remain. The last chunk's
        // time is 29 × 20 000 = 580 000.
        Assert.Equal(Enumerable.Range(15, 16).Select(i => (long)i), queued.Select(a => a.Sequence));
        Assert.Equal(580_000, queued[^1].SourceUs);
        // The cursor is exclusive: after 29 only 30 is returned, and after 30 nothing is.
        Assert.Equal(30, Assert.Single(camera.AudioAfter(29)).Sequence);
        Assert.Empty(camera.AudioAfter(30));
        // Packets cut to 14 or 16 bytes are rejected, as is a packet whose type byte is 1.
        Assert.Throws<IOException>(() => camera.AcceptAudio(packet[..14]));
        Assert.Throws<IOException>(() => camera.AcceptAudio(packet[..16]));
        packet[0] = 1;
        Assert.Throws<IOException>(() => camera.AcceptAudio(packet));
    }

    [Collection("Fixed ports")]
    public class ScreenPort
    {
        [Fact]
        public async Task A_key_with_port_48732_reaches_the_screen_phone()
        {
            using var phone = Phone.StandIn(48732);
            using var camera = new PhoneConnection();
            // The ":48732" suffix on the key takes priority over the 48731 port argument, so the
            // link reaches the phone on 48732.
            camera.Connect("127.0.0.1", Phone.Key + ":48732", 48731);
            await Phone.Until(() => camera.Frames > 0 || !camera.Running);
            // If the link stopped without frames, its status becomes the failure message.
            Assert.True(camera.Frames > 0, camera.Status);
        }
    }
}
