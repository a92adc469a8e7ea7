/*
 * Tests that UsbForward.Open looks for adb.exe in an Android/Sdk/platform-tools directory under
 * the XDG_DATA_HOME directory. The test points XDG_DATA_HOME at a temporary directory, checks the
 * failure before adb is present, then links the stub adb and checks that a forwarded port carries
 * a live PhoneConnection. XDG_DATA_HOME is restored afterwards even if an assertion fails.
 */
using SoloCamera.Windows;

namespace SoloCamera.Tests;

public class UsbForwardTests
{
    [Fact]
    public async Task Open_needs_adb_and_forwards_a_paired_phone_that_then_goes_live()
    {
        var home = Directory.CreateTempSubdirectory("solocamera-data-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // Before adb exists, Open throws an IOException whose message names platform-tools.
            Assert.Contains("platform-tools", Assert.Throws<IOException>(() => UsbForward.Open(48731)).Message);
            var tools = Directory.CreateDirectory(Path.Combine(home, "Android", "Sdk", "platform-tools")).FullName;
            // The loop walks up from the test binaries until it reaches the directory containing
            // SoloCamera.slnx. The stub adb.exe is found under that directory.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SoloCamera.slnx"))) root = Path.GetDirectoryName(root)!;
            File.CreateSymbolicLink(Path.Combine(tools, "adb.exe"), Path.Combine(root, "stubs", "platform-tools", "adb.exe"));

            using var phone = Phone.StandIn();
            // As MainWindow.ConnectPhone does in USB mode with a "key:port" secret.
            var parts = $"{Phone.Key}:{phone.Port}".Split(':');
            // Open forwards the phone's port and returns the loopback host and local port. With
            // the stub adb, that local port equals the phone's port.
            var (localHost, localPort) = UsbForward.Open(int.Parse(parts[1]));
            Assert.Equal(("127.0.0.1", phone.Port), (localHost, localPort));
            using var camera = new PhoneConnection();
            camera.Connect(localHost, parts[0], localPort);
            await Phone.Until(() => camera.Frames > 0 || !camera.Running);
            Assert.Contains("low latency", camera.Status);
            UsbForward.Remove(localPort);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
