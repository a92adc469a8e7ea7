using System.Net;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace SoloCamera.Windows;

public static class SelfTest {
    public static async Task Run(string output) {
        var results = new List<string>();
        try {
            using var aes = new AesGcm(new byte[16], 16);
            byte[] plain = [1, 2, 3, 4];
            var encrypted = PhoneConnection.Encrypt(aes, plain, 1, 0);
            Assert(PhoneConnection.Decrypt(aes, encrypted, 1, 0).SequenceEqual(plain), "Authenticated packet roundtrip", results);
            bool rejected = false;
            try { PhoneConnection.Decrypt(aes, encrypted, 1, 1); } catch (CryptographicException) { rejected = true; }
            Assert(rejected, "Replay rejected at next sequence", results);
            encrypted[0] ^= 1; rejected = false;
            try { PhoneConnection.Decrypt(aes, encrypted, 1, 0); } catch (CryptographicException) { rejected = true; }
            Assert(rejected, "Tampering rejected", results);
            using var camera = new PhoneConnection(); rejected = false;
            try { camera.Connect("bad", "bad", 48731); } catch (ArgumentException) { rejected = true; }
            Assert(rejected, "Invalid pairing rejected", results);
            var audio = new byte[1933]; audio[0] = 5;
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(audio.AsSpan(1), 123456);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(audio.AsSpan(9), 48000);
            for (int i = 0; i < 30; i++) camera.AcceptAudio(audio);
            Assert(camera.AudioAfter(0).Length == 16, "Audio queue bounded to 320ms", results);
            Assert(camera.AudioAfter(29).Length == 1, "Audio cursor avoids duplicate playback", results);
            bool invalidAudio = false;
            try { camera.AcceptAudio(new byte[2]); } catch (IOException) { invalidAudio = true; }
            Assert(invalidAudio, "Malformed audio rejected", results);
            using var server = new LocalFeedServer([camera]);
            using var http = new HttpClient();
            Assert((await http.GetAsync(server.Url)).StatusCode == HttpStatusCode.OK, "Clean feed served without administrator rights", results);
            Assert((await http.GetAsync($"http://127.0.0.1:{server.Port}/wrong/feed")).StatusCode == HttpStatusCode.Forbidden, "Feed access token enforced", results);
            Assert((await http.GetAsync(server.Url.Replace("/feed", "/frame/0"))).StatusCode == HttpStatusCode.NoContent, "Disconnected camera returns no stale frame", results);
            var qr = PairingWindow.CreateQrBitmap("solocamera-desktop:1:192.168.1.20:49123:0123456789abcdef0123456789abcdef");
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(qr));
            using (var file = File.Create(Path.ChangeExtension(output, "qr.png"))) encoder.Save(file);
            Assert(qr.PixelWidth > 200, "Desktop QR bitmap generated", results);
            results.Add("SUCCESS");
        } catch (Exception e) { results.Add($"FAIL {e}"); }
        await File.WriteAllLinesAsync(output, results);
    }
    static void Assert(bool condition, string name, List<string> results) { if (!condition) throw new Exception(name); results.Add("PASS " + name); }
}
