/*
 * Runs an end-to-end check of one phone feed through the local feed server and OBS, adding a PASS
 * line for each stage and writing all lines to the report path. A key of 32 hex digits is read
 * from an XML file, the first PhoneConnection connects with it, and the four connections are
 * shared with a LocalFeedServer whose feed URL is then configured in OBS through ObsBridge. The
 * stages run in order and each relies on the one before, so the first exception becomes a single
 * FAIL line and skips the rest. Side files reuse the report path with .jpg and .png extensions.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SoloCamera.Windows;

public static class IntegrationTest
{
    public static async Task Run(string xml, string report, string obsConfig)
    {
        var results = new List<string>();
        var doc = XDocument.Load(xml);
        // The first node whose text attribute contains "Key: " followed by 32 hex digits is used.
        // First throws when none matches, and because this runs before the try block, that
        // exception leaves Run without writing any report.
        var details = doc.Descendants("node")
            .Select(n => (string?)n.Attribute("text") ?? "")
            .First(t => Regex.IsMatch(t, "Key: [a-fA-F0-9]{32}"));
        var key = Regex.Match(details, "Key: ([a-fA-F0-9]{32})").Groups[1].Value;
        using var camera = new PhoneConnection();
        // Only the first connection is ever connected; the other three fill the server's four
        // slots, matching the four camera scenes that ObsBridge.Setup builds.
        var cameras = new[] { camera, new PhoneConnection(), new PhoneConnection(), new PhoneConnection() };
        using var server = new LocalFeedServer(cameras);
        try
        {
            camera.Connect("127.0.0.1", key, 48731);
            await File.WriteAllTextAsync(report, "Awaiting phone approval");
            // Allow time for the native camera to initialize and approval to complete.
            for (var wait = 0; wait < 450 && camera.Frames < 30; wait++)
            {
                await Task.Delay(100);
                // The loop polls every 100 ms for up to 450 rounds, about 45 seconds, until 30
                // frames arrive; a connection that stops running aborts at once with its status as
                // the message.
                if (!camera.Running) throw new Exception(camera.Status);
            }
            if (camera.Frames < 30) throw new Exception("Missing phone frames: " + camera.Status);
            // Counting frames over another 10 seconds and requiring at least 50 demands a
            // sustained rate of about 5 frames per second, not just an initial burst.
            var before = camera.Frames;
            await Task.Delay(10000);
            var frames = camera.Frames - before;
            if (frames < 50) throw new Exception("Stream stalled");
            results.Add($"PASS TECNO encrypted preview: {frames} frames in 10 seconds");
            using var http = new HttpClient();
            var jpeg = await http.GetByteArrayAsync(server.Url.Replace("/feed", "/frame/0"));
            await File.WriteAllBytesAsync(Path.ChangeExtension(report, ".jpg")!, jpeg);
            results.Add("PASS Live JPEG available to OBS browser source");
            // The OBS config file must hold server_port and server_password; a missing property
            // throws and is reported as FAIL.
            using var config = JsonDocument.Parse(await File.ReadAllTextAsync(obsConfig));
            using var obs = new ObsBridge();
            await obs.Connect(config.RootElement.GetProperty("server_port").GetInt32(), config.RootElement.GetProperty("server_password").GetString()!);
            await obs.Setup(server.Url);
            var status = await obs.Request("GetVirtualCamStatus");
            // The virtual camera is started only if it isn't already active, then polled every 200
            // ms for up to 30 tries, about 6 seconds.
            if (!status.GetProperty("outputActive").GetBoolean()) await obs.Request("StartVirtualCam");
            for (var tries = 0; tries < 30 && !status.GetProperty("outputActive").GetBoolean(); tries++)
            {
                await Task.Delay(200);
                status = await obs.Request("GetVirtualCamStatus");
            }
            if (!status.GetProperty("outputActive").GetBoolean()) throw new Exception("Virtual camera not active");
            results.Add("PASS OBS Virtual Camera started");
            // Append returns a new sequence, so this interim report gets a RUNNING line that the
            // final write in finally replaces with the results alone.
            await File.WriteAllLinesAsync(report, results.Append("RUNNING webcam; capture test now"));
            server.Mode = 0;
            // Give Windows camera clients/Chrome time to negotiate and consume the  
            // virtual camera before taking an OBS screenshot of the webcam scene.
            await Task.Delay(8000);
            // The source name must match the Program scene name that ObsBridge.Setup creates.
            var screenshot = await obs.Request("GetSourceScreenshot", new { sourceName = "Solo Camera · Program", imageFormat = "png", imageWidth = 640, imageHeight = 360 });
            var image = screenshot.GetProperty("imageData").GetString()!;
            // imageData arrives as a data URI such as "data:image/png;base64,AAAA", and slicing
            // after the first comma keeps only the Base64 part; with no comma, IndexOf gives -1,
            // so the whole string is decoded.
            await File.WriteAllBytesAsync(Path.ChangeExtension(report, ".png")!, Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]));
            // Leave the webcam camera open long enough for Windows apps (notably Chrome) to
            // discover and consume the OBS Virtual Camera device.
            await Task.Delay(45000);
            await obs.Request("StopVirtualCam");
            results.Add("PASS OBS screenshot saved; virtual camera stopped");
            camera.Disconnect();
            await camera.WaitStopped();
            // Any frame still held as Latest after WaitStopped counts as a failure, because
            // disconnecting must clear the preview.
            if (camera.Latest != null) throw new Exception("Stale frame after disconnect");
            results.Add("PASS Phone disconnect clears preview");
        }
        catch (Exception error)
        {
            results.Add("FAIL " + error.Message);
        }
        finally
        {
            foreach (var c in cameras) c.Dispose();
            // This write replaces both earlier report contents.
            await File.WriteAllLinesAsync(report, results);
        }
    }
}
