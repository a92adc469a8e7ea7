/*
 * Writes a JSON snapshot of an OBS instance to the report file: its stats, video settings and
 * virtual camera status, plus each browser source whose name starts with "Solo Camera", with its
 * width, height, fps and filter list. Connection details come from the config file's server_port
 * and server_password. Any exception, from reading the config to writing the output, replaces the
 * report with one FAIL line carrying the exception's message.
 */
using System.IO;
using System.Text.Json;

namespace SoloCamera.Windows;

public static class ObsDiagnostics
{
    public static async Task Run(string configFile, string report)
    {
        try
        {
        using var config = JsonDocument.Parse(await File.ReadAllTextAsync(configFile));
        using var obs = new ObsBridge();
        await obs.Connect(config.RootElement.GetProperty("server_port").GetInt32(),
            config.RootElement.GetProperty("server_password").GetString()!);
        var stats = await obs.Request("GetStats");
        var video = await obs.Request("GetVideoSettings");
        var webcam = await obs.Request("GetVirtualCamStatus");
        var inputs = (await obs.Request("GetInputList")).GetProperty("inputs");
        var browser = new List<object>();
        foreach (var item in inputs.EnumerateArray())
        {
            if (item.GetProperty("inputKind").GetString() != "browser_source") continue;
            var name = item.GetProperty("inputName").GetString()!;
            if (!name.StartsWith("Solo Camera")) continue;
            // Each matching input costs two more requests, run one after another through
            // ObsBridge's single gate.
            var settings = (await obs.Request("GetInputSettings", new { inputName = name })).GetProperty("inputSettings");
            var filters = await obs.Request("GetSourceFilterList", new { sourceName = name });
            // A setting missing from width, height or fps is reported as 0.
            browser.Add(new { name,
                width = settings.TryGetProperty("width", out var w) ? w.GetInt32() : 0,
                height = settings.TryGetProperty("height", out var h) ? h.GetInt32() : 0,
                fps = settings.TryGetProperty("fps", out var f) ? f.GetInt32() : 0,
                filters });
        }
        await File.WriteAllTextAsync(report, JsonSerializer.Serialize(new { stats, video, webcam, browser }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error)
        {
            await File.WriteAllTextAsync(report, "FAIL " + error.Message);
        }
    }
}
