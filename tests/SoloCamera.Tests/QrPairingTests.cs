/*
 * Tests QrPairing: a code is generated, a phone is paired through PhoneStandIn.Pair, and the
 * result is reported through the callback and Status. The fixed-port Integration test runs
 * QrIntegrationTest through a code file while a pairing phone answers at the same time.
 */
using SoloCamera.Stubs;
using SoloCamera.Windows;

namespace SoloCamera.Tests;

public class QrPairingTests
{
    [Fact]
    public async Task A_phone_registers_its_key_and_a_bad_key_leaves_the_code_open()
    {
        var paired = new TaskCompletionSource<(string Host, string Key)>();
        // TrySetResult means that if the callback fires more than once, the later calls are
        // ignored instead of throwing.
        using var pairing = new QrPairing((host, key) => paired.TrySetResult((host, key)));
        var code = pairing.Code("192.0.2.1");
        // A rejected key leaves the code open, so the second Pair with the same code still
        // succeeds.
        await Assert.ThrowsAnyAsync<Exception>(() => PhoneStandIn.Pair(code, "127.0.0.1", "not-a-key"));
        Assert.StartsWith("Unable to pair", pairing.Status);
        await PhoneStandIn.Pair(code, "127.0.0.1", Phone.Key + ":48732");
        Assert.Equal(("127.0.0.1", Phone.Key + ":48732"), await paired.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.StartsWith("Phone found", pairing.Status);
    }

    [Collection("Fixed ports")]
    public class Integration
    {
        [Fact]
        public async Task QrIntegrationTest_pairs_through_its_code_file_and_reports_pass()
        {
            Environment.SetEnvironmentVariable("SOLO_QA_HOST", "127.0.0.1");
            using var phone = Phone.StandIn(48731);
            var codeFile = Phone.Temp("code.txt");
            var report = Phone.Temp("qr-report.txt");
            // Pairing is started without await so the phone can answer while QrIntegrationTest
            // waits on the code file.
            var pairing = PhoneStandIn.Pair(codeFile, "127.0.0.1", Phone.Key);
            await QrIntegrationTest.Run(codeFile, report);
            await pairing;
            var lines = await File.ReadAllLinesAsync(report);
            Assert.DoesNotContain(lines, line => line.StartsWith("FAIL"));
            Assert.Equal(3, lines.Count(line => line.StartsWith("PASS")));
            // The run deletes the code file when it finishes.
            Assert.False(File.Exists(codeFile));
        }
    }
}
