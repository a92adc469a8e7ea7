/*
 * Tests ObsBridge and the OBS-driven QA modes against ObsStandIn, which listens on a free port
 * with a fixed password. Connected returns an authenticated bridge. Config writes the JSON that
 * ObsDiagnostics, IntegrationTest and ScreenLiveTest read to find that port and password.
 * BrowserSources gathers every input's settings so the tests can check what Setup created. QaModes
 * sits in the "Fixed ports" collection because its phones listen on the fixed ports 48731 and
 * 48732.
 */
using System.Text.Json;
using SoloCamera.Stubs;
using SoloCamera.Windows;

namespace SoloCamera.Tests;

public class ObsTests
{
    private const string Password = "obs-secret";

    private static async Task<ObsBridge> Connected(int port, string password = Password)
    {
        var obs = new ObsBridge();
        await obs.Connect(port, password);
        return obs;
    }

    /// <summary>
    /// The file holds server_enabled, server_port and server_password. Pointing it at a port with
    /// nothing listening is how the diagnostics failure case is produced.
    /// </summary>
    private static string Config(int port)
    {
        var path = Phone.Temp("config.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { server_enabled = true, server_port = port, server_password = Password }));
        return path;
    }

    /// <summary>
    /// Each input needs two requests: one for the list and one GetInputSettings call per name.
    /// Results are keyed by inputName.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> BrowserSources(ObsBridge obs)
    {
        var sources = new Dictionary<string, JsonElement>();
        foreach (var input in (await obs.Request("GetInputList")).GetProperty("inputs").EnumerateArray())
        {
            var name = input.GetProperty("inputName").GetString()!;
            sources[name] = (await obs.Request("GetInputSettings", new { inputName = name })).GetProperty("inputSettings");
        }
        return sources;
    }

    [Fact]
    public async Task A_wrong_password_fails_connect()
    {
        var port = Phone.FreePort();
        using var stand = new ObsStandIn(port, Password);
        using var obs = new ObsBridge();
        // A wrong password surfaces as an IOException from Connect, not as a failure on a later
        // request.
        await Assert.ThrowsAsync<IOException>(() => obs.Connect(port, "wrong"));
    }

    [Fact]
    public async Task Setup_makes_the_webcam_scenes_once_and_rewrites_them_with_a_new_url()
    {
        var port = Phone.FreePort();
        using var stand = new ObsStandIn(port, Password);
        using var obs = await Connected(port);
        await obs.Setup("http://127.0.0.1:1/a/feed");
        var scenes = await obs.Request("GetSceneList");
        Assert.Equal("Solo Camera · Program", scenes.GetProperty("currentProgramSceneName").GetString());
        // The first Setup adds one Program scene and four camera scenes after the existing "Scene"
        // and makes Program the current program scene.
        Assert.Equal(["Scene", "Solo Camera · Program", "Solo Camera · Camera 1", "Solo Camera · Camera 2", "Solo Camera · Camera 3", "Solo Camera · Camera 4"],
            scenes.GetProperty("scenes").EnumerateArray().Select(s => s.GetProperty("sceneName").GetString()));

        // A second Setup with a different URL is expected to update the existing sources. There
        // are still five, now pointing to the new URL, not a second set.
        await obs.Setup("http://127.0.0.1:2/b/feed");
        var sources = await BrowserSources(obs);
        Assert.Equal(5, sources.Count);
        Assert.Equal("http://127.0.0.1:2/b/feed", sources["Solo Camera · Program Feed"].GetProperty("url").GetString());
        // Camera query values are zero-based (camera=0…3), while the scene and source names count
        // from 1.
        for (var camera = 0; camera < 4; camera++)
        {
            var settings = sources[$"Solo Camera · Camera {camera + 1} Feed"];
            Assert.Equal($"http://127.0.0.1:2/b/feed?camera={camera}", settings.GetProperty("url").GetString());
            Assert.Equal((1920, 1080, 30), (settings.GetProperty("width").GetInt32(), settings.GetProperty("height").GetInt32(), settings.GetProperty("fps").GetInt32()));
        }
    }

    [Fact]
    public async Task Setup_refuses_while_recording()
    {
        var port = Phone.FreePort();
        using var stand = new ObsStandIn(port, Password, recording: true);
        using var obs = await Connected(port);
        var error = await Assert.ThrowsAsync<IOException>(() => obs.Setup("http://127.0.0.1:1/a/feed"));
        Assert.StartsWith("Stop OBS recording", error.Message);
        // The refusal happens before anything is created, so the input list stays empty.
        Assert.Empty((await obs.Request("GetInputList")).GetProperty("inputs").EnumerateArray());
    }

    [Fact]
    public async Task StartWebcam_starts_the_virtual_camera_and_refuses_one_already_active()
    {
        var port = Phone.FreePort();
        using var stand = new ObsStandIn(port, Password);
        using var obs = await Connected(port);
        await obs.StartWebcam();
        Assert.True((await obs.Request("GetVirtualCamStatus")).GetProperty("outputActive").GetBoolean());
        // A second start while the virtual camera is active fails with an "already in use" message
        // instead of succeeding silently.
        var error = await Assert.ThrowsAsync<IOException>(obs.StartWebcam);
        Assert.Contains("already in use", error.Message);
    }

    [Fact]
    public async Task ObsDiagnostics_lists_the_feeds_or_writes_one_fail_line()
    {
        var port = Phone.FreePort();
        using var stand = new ObsStandIn(port, Password);
        // The using block closes this bridge before Run, so ObsDiagnostics has to open its own
        // connection from the config file.
        using (var obs = await Connected(port)) await obs.Setup("http://127.0.0.1:1/a/feed");
        var report = Phone.Temp("diagnostics.json");
        await ObsDiagnostics.Run(Config(port), report);
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(report));
        var browser = json.RootElement.GetProperty("browser").EnumerateArray().ToArray();
        Assert.Equal(5, browser.Length);
        Assert.All(browser, b => Assert.Equal((1920, 1080, 30), (b.GetProperty("width").GetInt32(), b.GetProperty("height").GetInt32(), b.GetProperty("fps").GetInt32())));
        Assert.Equal(1920, json.RootElement.GetProperty("video").GetProperty("baseWidth").GetInt32());

        // A fresh free port has nothing listening, so the report is reduced to a single line
        // starting "FAIL ".
        await ObsDiagnostics.Run(Config(Phone.FreePort()), report);
        Assert.StartsWith("FAIL ", Assert.Single(await File.ReadAllLinesAsync(report)));
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which keeps the fixed phone ports from
    /// being used by two tests at once.
    /// </summary>
    [Collection("Fixed ports")]
    public class QaModes
    {
        [Fact]
        public async Task IntegrationTest_streams_sets_up_obs_and_reports_no_fail()
        {
            var port = Phone.FreePort();
            using var stand = new ObsStandIn(port, Password);
            using var phone = Phone.StandIn(48731);
            var dump = Phone.Temp("ui.xml");
            // The XML holds a "Webcam" node and a node whose text carries the key after "Key: ".
            // This is the screen text IntegrationTest reads to get the key.
            await File.WriteAllTextAsync(dump, $"<hierarchy><node text=\"Webcam\" /><node text=\"Manual details · Key: {Phone.Key}\" /></hierarchy>");
            var report = Path.Combine(Path.GetDirectoryName(dump)!, "report.txt");
            await IntegrationTest.Run(dump, report, Config(port));
            var lines = await File.ReadAllLinesAsync(report);
            Assert.DoesNotContain(lines, line => line.StartsWith("FAIL"));
            Assert.Equal(5, lines.Count(line => line.StartsWith("PASS")));
            // Next to the report, the run saves the fetched frame as .jpg, which must match
            // Phone.Jpeg byte for byte, and a .png.
            Assert.Equal(Phone.Jpeg, await File.ReadAllBytesAsync(Path.ChangeExtension(report, ".jpg")));
            Assert.True(File.Exists(Path.ChangeExtension(report, ".png")));
        }

        [Fact]
        public async Task ScreenLiveTest_hears_the_screen_phone_in_obs_and_succeeds()
        {
            var port = Phone.FreePort();
            using var stand = new ObsStandIn(port, Password);
            using var phone = Phone.StandIn(48732);
            var keyFile = Phone.Temp("key.txt");
            // The key file holds the key followed by a newline.
            await File.WriteAllTextAsync(keyFile, Phone.Key + "\n");
            var report = Path.Combine(Path.GetDirectoryName(keyFile)!, "screen.txt");
            await ScreenLiveTest.Run(keyFile, report, Config(port));
            var lines = await File.ReadAllLinesAsync(report);
            Assert.Contains(lines, line => line.StartsWith("PASS encrypted phone screen"));
            Assert.Contains(lines, line => line.StartsWith("PASS OBS browser source rendered and audio meter peak"));
            // The report's final line is "SUCCESS".
            Assert.Equal("SUCCESS", lines[^1]);
        }
    }
}
